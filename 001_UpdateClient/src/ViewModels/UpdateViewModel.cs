/*
 * Checks for a software update as soon as the part is composed and reports progress through the
 * bound Status, UpdateStatus, AppName and VersionNumber strings. The constructor builds an
 * UpdateController from resource values and starts an asynchronous check. The completion handler
 * either subscribes a download-and-apply routine to NotifyRunSoftwareUpdate and then publishes the
 * ready and run events, or publishes NotifyNoSoftwareUpdate. The update outcome goes out as a bool
 * on NotifySoftwareUpdateComplete. Fade storyboards on the attached view mark the end of both
 * paths.
 */
using System;
using System.Windows;
using System.Windows.Media.Animation;
using System.Configuration;
using Microsoft.Practices.Prism.Events;
using Vigilante.Core.Events;
using Vigilante.Core.Events.Update;
using Infrastructure;
using Kjs.AppLife.Update.Controller;
using System.ComponentModel.Composition;
using Infrastructure.Resources;
using System.Diagnostics;

namespace UpdateClient.ViewModels
{
    [Export]
    public class UpdateViewModel : PrismBurnViewModel
    {
        /// <summary>
        /// Created once in the constructor and shared by the completion handler, the update routine
        /// and RunAnimations.
        /// </summary>
        private UpdateController Updater;
        private IEventAggregator Aggregator;
        private IResourceProvider Resource;

        string status;
        /// <summary>
        /// Holds one of the StatusOptions values; every setter here raises a change notification so
        /// the bound view refreshes.
        /// </summary>
        public string Status
        {
            get { return status; }
            set
            {
                status = value;
                NotifyOfPropertyChange(() => this.Status);
            }
        }

        string updateStatus;
        public string UpdateStatus
        {
            get { return updateStatus; }
            set
            {
                updateStatus = value;
                NotifyOfPropertyChange(() => this.UpdateStatus);
            }
        }

        string appName;
        public string AppName
        {
            get { return appName; }
            set
            {
                appName = value;
                NotifyOfPropertyChange(() => this.AppName);
            }
        }

        string versionNumber;
        public string VersionNumber
        {
            get { return versionNumber; }
            set
            {
                versionNumber = value;
                NotifyOfPropertyChange(() => this.VersionNumber);
            }
        }

        [ImportingConstructor]
        public UpdateViewModel(IEventAggregator eventor, IResourceProvider resource)
        {
            this.Aggregator = eventor;
            this.Resource = resource;
            this.AppName = Resource.Get<string>("ApplicationName");

            //Init Updater
            var UpdateLocation = Resource.Get<string>("UpdateLocation");
            // A non-blank profile becomes a subfolder of the location, e.g. "X" with profile
            // "beta" gives "X/beta"; a blank or whitespace-only profile leaves the location
            // unchanged.
            var UpdaterProfile = ConfigurationManager.AppSettings["UpdaterProfile"];
            if (!string.IsNullOrWhiteSpace(UpdaterProfile))
            {
                UpdateLocation = string.Format(@"{0}/{1}", UpdateLocation, UpdaterProfile);
            }

            // new Guid throws a FormatException if the ApplicationID resource is not a valid GUID
            // string, so construction fails before any check starts.
            this.Updater = new UpdateController()
            {
                ApplicationId = new Guid(Resource.Get<string>("ApplicationID")),
                PublicKeyToken = Resource.Get<string>("PublicKeyToken"),
                UpdateLocation = UpdateLocation,
                UseHostAssemblyVersion = true,
                ElevationType = UpdateElevationType.Default,
            };

            // Starting the check here means the composed view model begins checking without any
            // caller.
            CheckForUpdates();
        }

        public void CheckForUpdates()
        {
            //Check if updates are available
            this.Updater.CheckForUpdateCompleted += Updater_CheckForUpdateCompleted;
            this.UpdateStatus = "Checking for updates...";
            this.Status = StatusOptions.Updating;
            // The completion handler is attached before this call so the completion cannot be
            // raised before anyone listens.
            this.Updater.CheckForUpdateAsync();
        }

        void Updater_CheckForUpdateCompleted(object sender, CheckForUpdateCompletedEventArgs e)
        {
            // If reading e.Result throws, result stays false, so after the message box a failed
            // check takes the "no updates" branch.
            bool result = false;
            try
            {
                result = e.Result;
            }
            catch (Exception ex)
            {
                string message = "Error checking for software update.";
                CreateMessage(ex, ref message);
                MessageBox.Show(message);
            }

            if (result)
            {
                //Found software update
                this.Status = StatusOptions.UpdateReady;
                
                //Subscribe to run update event
                this.Aggregator.GetEvent<NotifyRunSoftwareUpdate>().Subscribe(_ =>
                {
                    // Stays false when ApplyUpdate throws, which sends the routine to the Error
                    // branch.
                    bool didUpdate = false;
                    try
                    {
                        Status = StatusOptions.Downloading;
                        Updater.DownloadUpdate();
                    }
                    catch (Exception ex)
                    {
                        var message = "Could not check for software updates. Please check your Internet connection.";
                        CreateMessage(ex, ref message);
                        MessageBox.Show(message);
                    }

                    // Apply is attempted even if the download threw; a failure there ends up as
                    // didUpdate false.
                    try
                    {
                        didUpdate = Updater.ApplyUpdate();
                    }
                    catch (Exception ex)
                    {
                        var message = "Could not apply the software update.";
                        CreateMessage(ex, ref message);
                        MessageBox.Show(message);
                    }

                    if (didUpdate)
                    {
                        Status = StatusOptions.NoUpdates;
                        UpdateStatus = "Finished updating " + AppName + " software.";
                        RunAnimations();
                    }
                    else
                    {
                        Status = StatusOptions.Error;
                        UpdateStatus = "Failed updating " + AppName + " software.";
                    }

                    // Subscribers receive true only when ApplyUpdate returned true.
                    this.Aggregator.GetEvent<NotifySoftwareUpdateComplete>().Publish(didUpdate);
                });

                //Run download/install update
                Aggregator.GetEvent<NotifySoftwareUpdateReady>().Publish(null);
                // Publishing the run event right after subscribing starts the download and apply
                // without any further user action.
                Aggregator.GetEvent<NotifyRunSoftwareUpdate>().Publish(null);
            }
            else
            {
                //No updates found
                Status = StatusOptions.NoUpdates;
                UpdateStatus = "There are no " + AppName + " software updates.";
                RunAnimations();
                Aggregator.GetEvent<NotifyNoSoftwareUpdate>().Publish(null);
            }

            // Set on both branches, after any update run that the publish above triggered.
            VersionNumber = Updater.Version.ToString();
        }

        /// <summary>
        /// UpdateGrid always fades out; VersionGrid fades in only when the controller reports a
        /// version.
        /// </summary>
        void RunAnimations()
        {
            //Run the fade in/out effect
            CallStoryboard("FadeOut", "UpdateGrid");

            if (Updater.Version != null)
            {
                VersionNumber = Updater.Version.ToString();
                CallStoryboard("FadeIn", "VersionGrid");
            }
        }

        void CallStoryboard(string storyboardName, string elementName)
        {
            // Needs an attached view that is a FrameworkElement; FindResource throws if the
            // storyboard key is not found.
            var view = (FrameworkElement)this.View;
            var storyboard = (Storyboard)view.FindResource(storyboardName);
            var element = view.FindName(elementName) as FrameworkElement;

            // The named element is used as the storyboard's containing object, so its targets
            // resolve inside that element.
            storyboard.Begin(element);
        }

        /// <summary>
        /// Calls are compiled out of non-DEBUG builds, so release users see only the short message.
        /// </summary>
        [Conditional("DEBUG")]
        private void CreateMessage(Exception ex, ref string message)
        {
            //Debug mode - write out complete
            Exception tmpEx = ex;
            message += "  ";
            // Appends every exception message down the inner chain, e.g. outer "A" with inner "B"
            // gives the base text, two spaces, "A", a newline, then "B".
            while (tmpEx.InnerException != null)
            {
                message += tmpEx.Message + Environment.NewLine;
                tmpEx = tmpEx.InnerException;
            }
            message += tmpEx.Message;
        }
    }
}
