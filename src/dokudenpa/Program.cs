/*
 * Runs FrmMain as the main form and sets its FMO before Application.Run, so the form has it from
 * its first event.
 */
using System;
using System.Windows.Forms;

namespace dokudenpa
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            FrmMain frm = new FrmMain();
            frm.fmo = new SSTPLib.FMO();
            Application.Run(frm);
        }
    }
}
