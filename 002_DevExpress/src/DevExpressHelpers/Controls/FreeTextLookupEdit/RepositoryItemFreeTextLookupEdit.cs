using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Drawing;
using DevExpress.XtraEditors.Popup;
using DevExpress.XtraEditors.Registrator;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraEditors.ViewInfo;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using System.ComponentModel;
using System.Windows.Forms;

namespace DevExpressHelpers.Controls.FreeTextLookupEdit
{
    /// <summary>
    /// Instantiating this item triggers the static constructor, which registers the editor under
    /// EditorName.
    /// </summary>
    [DesignerCategory(""), UserRepositoryItem("Register")]
    public class RepositoryItemFreeTextLookupEdit : RepositoryItemPopupBase
    {
        internal const string EditorName = "FreeTextLookupEdit";

        /// <summary>
        /// Runs once, before the first instance or static member use, so the registration exists
        /// whenever an item of this type is created.
        /// </summary>
        static RepositoryItemFreeTextLookupEdit()
        {
            Register();
        }

        public RepositoryItemFreeTextLookupEdit()
            : base()
        {
        }

        public static void Register()
        {
            EditorRegistrationInfo.Default.Editors.Add(new EditorClassInfo(EditorName, typeof(FreeTextLookupEdit),
                typeof(RepositoryItemFreeTextLookupEdit), typeof(PopupBaseEditViewInfo),
                new ButtonEditPainter(), true, null));
        }

        /// <summary>
        /// Must equal the name passed to Register, which ties it to FreeTextLookupEdit and this
        /// item type.
        /// </summary>
        public override string EditorTypeName
        {
            get { return EditorName; }
        }
    }
}
