using DevExpress.XtraEditors;
using System.Linq;
using System.Windows.Forms;

namespace DevExpressHelpers.LookUpEdit
{
    public class LookUpEditEnableSpecialKeys
    {
        public LookUpEditEnableSpecialKeys(DevExpress.XtraEditors.LookUpEdit lookUpEdit)
        {
            this.LookUpEdit = lookUpEdit;
            this.LookUpEdit.KeyDown += new KeyEventHandler(LookUpEdit_KeyDown);
        }

        public DevExpress.XtraEditors.LookUpEdit LookUpEdit { get; private set; }

        void LookUpEdit_KeyDown(object sender, KeyEventArgs e)
        {
            // KeyData includes modifiers, so Shift+End or Ctrl+Home are not handled here.
            if (e.KeyData == Keys.End)
            {
                // Zero length places the caret without selecting any text.
                LookUpEdit.Select(LookUpEdit.Text.Length, 0);
            }
            else if (e.KeyData == Keys.Home)
            {
                LookUpEdit.Select(0, 0);
            }
        }
    }
}
