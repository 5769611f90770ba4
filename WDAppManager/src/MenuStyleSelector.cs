/*
 * Picks the WPF style for each menu entry from the interfaces it implements: separators, status
 * items and all other items each get their own style. A status item whose property bag asks for
 * expanded children gets the expander style when that style is set.
 */
using System.Windows;
using System.Windows.Controls;

using WDMenu.Functions;

using WDAppPlugin;

namespace WDAppManager
{
    public class MenuStyleSelector : StyleSelector
    {
        public Style MenuItemStyle { get; set; }
        public Style MenuStatusItemStyle { get; set; }
        public Style SeparatorItemStyle { get; set; }
        public Style MenuExpanderChildrenItemStyle { get; set; }
        public override Style SelectStyle(object item, DependencyObject container)
        {
            // The tests run in order, so an item that is both a separator and a status item gets
            // the separator style.
            if (item is IMenuSeparator)
            {
                return SeparatorItemStyle;
            }
            else if (item is IMenuStatus)
            {
                IPropertyBag propertyBag = item as IPropertyBag;
                if (ShowChildrenInExpandedView(propertyBag, "ShowChildrenInExpandedView", bool.TrueString))
                {
                    // With no expander style set, the item falls back to the ordinary status style
                    // even when its bag asks for expansion.
                    if (MenuExpanderChildrenItemStyle != null)
                        return MenuExpanderChildrenItemStyle;
                }
                return MenuStatusItemStyle;
            }
            else
            {
                return MenuItemStyle;
            }
        }

        public bool ShowChildrenInExpandedView(IPropertyBag properties, string propertyKeyName, string expectedValue)
        {
            string value = null;

            // Returns false when the bag or its dictionary is null or the key is absent. The
            // comparison is case-sensitive, so against bool.TrueString "True" matches but "true"
            // does not.
            return (properties != null) && (properties.PropertyBag != null) && 
                  (properties.PropertyBag.TryGetValue(propertyKeyName, out value)) && 
                  (string.Compare(value, expectedValue) == 0);
        }
    }
}
