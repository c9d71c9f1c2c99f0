using System;
using System.Linq;
using System.Windows.Forms;

namespace DevExpressHelpers
{
    public class BindingHelper
    {
        public static void UpdateValuesFromBoundItem(Control parent, Control[] exclude)
        {
            foreach (Control item in parent.Controls)
            {
                if (item.DataBindings.Count > 0 &&
                    !exclude.Contains(item))
                {
                    // Only the first binding is re-read; any other bindings on the same control
                    // are left as they are.
                    item.DataBindings[0].ReadValue();
                }

                if (item.Controls != null && item.Controls.Count > 0)
                {
                    UpdateValuesFromBoundItem(item, exclude);
                }
            }
        }
    }
}
