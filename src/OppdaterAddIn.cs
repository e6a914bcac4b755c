using System.Windows.Forms;
using Act.UI;

namespace Append2Field
{
    /// <summary>
    /// The class that the host loads: it hands the host one command, which opens OppdaterForm.
    /// </summary>
    public class OppdaterAddIn : IAddIn
    {
        public void OnLoad(ActApplication application)
        {
            application.Menu.DropDownItems.Add("Update opportunities...", null, delegate
            {
                using (OppdaterForm form = new OppdaterForm())
                {
                    form.ShowDialog();
                }
            });
        }
    }
}
