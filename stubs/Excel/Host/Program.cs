// Stand-in for Excel starting the add-in: one workbook with one sheet, then the add-in loaded as
// Add-in Express loads it (ribbon module, then XLL module with its worksheet functions), then the
// window. The tests start the add-in through Loader as well.
using System;
using System.Threading;
using System.Windows.Forms;
using AddinExpress.MSO;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelHost
{
    public static class Loader
    {
        public static Excel.Application App;
        public static fendenix.iPushPullRibbon Ribbon;

        public static void Start()
        {
            App = new Excel.Application();
            App.Workbooks.Add();
            Ribbon = (fendenix.iPushPullRibbon)ADXAddinModule.Start(typeof(fendenix.iPushPullRibbon), App);
            ADXXLLModule.Start(typeof(fendenix.daltaTra), App, out _);
        }
    }

    static class Program
    {
        [STAThread]
        static void Main()
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            Loader.Start();
            Application.Run(new HostForm(Loader.App, Loader.Ribbon));
        }
    }
}
