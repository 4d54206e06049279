/*
 * Finds the first element of type T below a WPF element, depth-first through the visual tree. When
 * childName is given, the element's Name must also match. A node with no visual children, such as
 * a control whose template is not yet applied, is searched through its Items instead when it is an
 * ItemsControl.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RallaLin.Shared.Extensions
{
    public static class DependencyObjectEx
    {
        /// <summary>
        /// Analyzes both visual and logical tree in order to find all elements of a given 
        /// type that are descendants of the <paramref name="parent"/> item.
        /// </summary>
        /// <typeparam name="T">The type of the queried items.</typeparam>
        /// <param name="parent">A direct parent of the queried item.</param>
        /// <returns>The first item that matches the submitted type parameter.
        /// If not matching item can be found,
        /// null is returned.</returns>
        public static T FindChild<T>(this DependencyObject parent, string childName)
        where T : DependencyObject
        {
            // Confirm parent and childName are valid. 
            if (parent == null) return null;

            // Stays null when nothing matches at any depth; a null parent also returns null.
            T foundChild = null;

            int childrenCount = VisualTreeHelper.GetChildrenCount(parent);
            if (childrenCount > 0)
            {
                for (int i = 0; i < childrenCount; i++)
                {
                    var child = VisualTreeHelper.GetChild(parent, i);
                    // If the child is not of the request child type child
                    if (!(child is T))
                    {
                        // Only children that are not of type T are searched further. A T child
                        // with a different name is neither returned nor descended into, so when
                        // searching Grids for "b", a Grid "b" inside Grid "a" is not found.
                        foundChild = FindChild<T>(child, childName);

                        // If the child is found, break so we do not overwrite the found child. 
                        if (foundChild != null) break;
                    }
                    else if (!string.IsNullOrEmpty(childName))
                    {
                        // Name matching needs a FrameworkElement; when childName is empty, the
                        // first T child is returned regardless of name.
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
            }
            else
            {
                // Only the direct items of the ItemsControl are checked; this branch does not
                // recurse.
                var ic = parent as ItemsControl;
                if (ic != null && ic.Items.Count > 0)
                {
                    for (int i = 0; i < ic.Items.Count; i++)
                    {
                        object item = ic.Items[i];
                        // Skip items that are not of the request child type
                        if (!(item is T))
                        {
                            continue;
                        }

                        if (!string.IsNullOrEmpty(childName))
                        {
                            var frameworkElement = item as FrameworkElement;
                            // If the child's name is set for search
                            if (frameworkElement != null && frameworkElement.Name == childName)
                            {
                                // if the child's name is of the request name
                                foundChild = (T)item;
                                break;
                            }
                        }
                        else
                        {
                            // child element found.
                            foundChild = (T)item;
                            break;
                        }
                    }
                }
            }

            return foundChild;
        }
    }
}
