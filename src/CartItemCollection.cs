/*
 * Static helpers over cart item lists that ignore null entries: one copies out the selected items,
 * and the other removes the item with a given instance id.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WPFPasterEditor
{
    public static class CartItemCollection
    {
        public static List<CartItem> GetSelected(IList<CartItem>? items)
        {
            if (items == null)
            {
                return new List<CartItem>();
            }

            return items
                .Where(item => item != null && item.IsSelected)
                .ToList();
        }

        /// <summary>
        /// Returns false for a null list, Guid.Empty or no match. Only the first matching item is
        /// removed, and the result of Remove is returned.
        /// </summary>
        public static bool RemoveByInstanceId(IList<CartItem>? items, Guid instanceId)
        {
            if (items == null || instanceId == Guid.Empty)
            {
                return false;
            }

            for (int i = 0; i < items.Count; i++)
            {
                var item = items[i];
                if (item != null && item.CardInstanceId == instanceId)
                {
                    return items.Remove(item);
                }
            }

            return false;
        }
    }
}
