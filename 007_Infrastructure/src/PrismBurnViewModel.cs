/*
 * Base for view models shown through PrismBurn. It keeps the view attached to it, raises events as
 * that view is attached, initialized and bound, and gives derived classes hooks for binding and
 * for saving and loading state. Validation uses DataAnnotations attributes on the derived class's
 * properties and reports through the IDataErrorInfo indexer, which stays silent until Validate or
 * TryValidate has set IsValidating. FindChild searches the visual tree for a descendant by type
 * and name.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Windows;
using System.Collections.Generic;
using CommonServiceLocator;
using Caliburn.Micro;
using System.Linq;
using Common.Interfaces;
using System.Windows.Media;
using System.Reflection;
using Infrastructure.Resources;

namespace Infrastructure
{
    public abstract class PrismBurnViewModel : PropertyChangedBase, IViewAware, IDataErrorInfo
    {
        /// <summary>
        /// Null until AttachView receives a FrameworkElement.
        /// </summary>
        public Visual View
        {
            get
            {
                return attachedView;
            }
        }
        #region Events
        public delegate void NotifyEvent();
        public event EventHandler<ViewAttachedEventArgs> ViewAttached;
        public event NotifyEvent ViewInitialized;
        public event NotifyEvent ViewDatabound;
        #endregion
        /// <summary>
        /// Internal so that PrismBurn.Bind can reach the protected OnBoundToView hook.
        /// </summary>
        internal virtual void CallOnBoundToView(FrameworkElement view)
        {
            this.OnBoundToView(view);
        }

        protected virtual void OnBoundToView(FrameworkElement view)
        {

        }

        private IResourceProvider applicationResources;

        public IResourceProvider ApplicationResources
        {
            get
            {
                // Resolved on first read, and a null result is looked up again on the next read.
                if (applicationResources == null)
                    applicationResources = IoC.Get<IResourceProvider>();
                return applicationResources;
            }
        }

        private FrameworkElement attachedView;

        public void AttachView(object view, object context = null)
        {
            // A view that isn't a FrameworkElement leaves attachedView null, yet ViewAttached
            // still receives the original object.
            attachedView = view as FrameworkElement;

            if (ViewAttached != null)
            {
                ViewAttached(this, new ViewAttachedEventArgs { Context = context, View = view });
            }
        }

        public virtual void NotifyViewInitialized()
        {
            // Copying the delegate first means a handler removed after the null check cannot cause
            // a call through a null reference.
            NotifyEvent handler = ViewInitialized;
            if (handler != null)
                handler();
        }

        public virtual void NotifyViewDatabound()
        {
            NotifyEvent handler = ViewDatabound;
            if (handler != null)
                handler();
        }

        public object GetView(object context = null)
        {
            // The context is ignored, so one view serves every context.
            return attachedView;
        }

        /// <summary>
        /// Searches depth-first over visual children and returns the first match or null. A child
        /// of type T is checked by name but not searched further, while a child of any other type
        /// is searched recursively. With an empty name, the first T found wins.
        /// </summary>
        public static T FindChild<T>(DependencyObject parent, string childName) where T : DependencyObject
        {
            // Confirm parent is valid. 
            if (parent == null) return null;

            T foundChild = null;

            int childrenCount = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < childrenCount; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                // If the child is not of the request child type child
                T childType = child as T;
                if (childType == null)
                {
                    // recursively drill down the tree
                    foundChild = FindChild<T>(child, childName);

                    // If the child is found, break so we do not overwrite the found child. 
                    if (foundChild != null)
                        break;
                }
                else if (!string.IsNullOrEmpty(childName))
                {
                    var frameworkElement = child as FrameworkElement;

                    // If the child's name is set for search
                    if (frameworkElement != null && frameworkElement.Name == childName)
                    {
                        // if the child's name is of the request name
                        foundChild = (T)child;
                        break;
                    }
                }
                else
                {
                    // child element found.
                    foundChild = (T)child;
                    break;
                }
            }

            return foundChild;
        }

        /// <summary>
        /// Empty by default; derived view models override these to keep their state in a settings
        /// group.
        /// </summary>
        public virtual void Save(ISettingsGroup settings, string contentID)
        {
        }
        public virtual void Load(ISettingsGroup settings)
        {
        }

        #region IDataErrorInfo Members

        /// <summary>
        /// Per-property errors come from the indexer instead.
        /// </summary>
        public string Error
        {
            get { throw new NotImplementedException("Use this[\"propertyName\"] instead"); }
        }
        /// <summary>
        /// Stays true once set, since nothing here resets it.
        /// </summary>
        public bool IsValidating { get; set; }

        //Re validate object
        public virtual List<ValidationResult> Validate()
        {
            var results = new List<ValidationResult>();
            var context = new ValidationContext(this, null, null);
            IsValidating = true;
            // Passing true checks every validation attribute, not only Required.
            Validator.TryValidateObject(this, context, results, true);
            // An empty property name raises PropertyChanged for all properties, so bindings query
            // the indexer again and show the new errors.
            NotifyOfPropertyChange(string.Empty);
            return results;
        }

        /// <summary>
        /// Runs the same validation as Validate, but returns the overall result and appends the
        /// errors to the given list when one is passed.
        /// </summary>
        public virtual bool TryValidate(List<ValidationResult> resultsToPopulate)
        {
            var results = new List<ValidationResult>();
            var context = new ValidationContext(this, null, null);
            IsValidating = true;
            bool valid = Validator.TryValidateObject(this, context, results, true);
            NotifyOfPropertyChange(string.Empty);
            if (resultsToPopulate != null)
            {
                resultsToPopulate.AddRange(results);
            }
            return valid;
        }

        public virtual string this[string columnName]
        {
            get
            {
                // Returning null here keeps bound fields free of error marks until Validate or
                // TryValidate runs.
                if (!IsValidating)
                    return null;

                //Find the property that's being requested to be validated.
                var property = this.GetType().GetProperty(columnName);

                //If the property is null, the column name is bad.
                if (property == null)
                    throw new System.ApplicationException("'" + columnName + "': No such property name");

                // Get the value of the property
                var value = property.GetValue(this, null);

                //Validate property
                string msg = string.Empty;
                var results = new List<ValidationResult>();
                var succeeded = Validator.TryValidateProperty(
                                                value,
                                                new ValidationContext(this, null, null)
                                                {
                                                    MemberName = columnName
                                                }, results);
                if (!succeeded)
                {
                    // Errors are joined with commas, for example "Name is required, Name is too
                    // long", and a valid property yields the empty string.
                    msg = string.Join(", ",
                                      results.Select(result => result.ErrorMessage));
                }
                return msg;
            }
        }
        #endregion

    }
}
