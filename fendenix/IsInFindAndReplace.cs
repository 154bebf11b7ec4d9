using System.Linq;
using System.Windows.Forms;

namespace fendenix
{
    /// <summary>
    /// Whether the host's Find and Replace dialog is open.
    /// </summary>
    static class IsInFindAndReplace
    {
        public static bool Check()
        {
            return Application.OpenForms.Cast<Form>().Any(f => f.Visible && f.Text == "Find and Replace");
        }
    }
}
