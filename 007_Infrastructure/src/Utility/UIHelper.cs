using System.Windows;

namespace Infrastructure.Utility
{
 public  class UIHelper
    {
        /// <summary>
        /// FindChild - This recursively looks in the logical tree of the parent object for the first matching child
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="parent"></param>
        /// <param name="childName"></param>
        /// <returns></returns>
      public static T FindChild<T>(DependencyObject parent, string childName) where T : DependencyObject
        {
            // Confirm parent is valid.
            if (parent == null) return null;

            T foundChild = null;

            // The search walks the logical tree, so children that exist only in the visual tree,
            // such as template parts, are never visited.
            var childrenCol = LogicalTreeHelper.GetChildren(parent);

            foreach (var child in childrenCol)
            {
                // Exact type match only. Subclasses of T are not found.
                if (child.GetType() == typeof(T))
                {
                    // A null childName accepts the first child of type T. When a name is given,
                    // the cast assumes that a T is a FrameworkElement.
                    if (childName == null || ((FrameworkElement)child).Name == childName)
                    {
                        foundChild = (T)child;
                        break;
                    }

                }

                // Recursively drill down the tree
                foundChild = FindChild<T>(child as DependencyObject, childName);

                // If the child is found, break so we do not overwrite the found child. 
                if (foundChild != null) break;
            }

            return foundChild;
        }

    }
}
