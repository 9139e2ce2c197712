/*
 * Takes a download URL and a startup value from the first two arguments, then runs Form1.
 */
using System;
using System.Windows.Forms;

namespace upgrade
{
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            Global.DOWNLOADURL = args[0];
            Global.STARTUP = args[1];
            Application.Run(new Form1());
        }
    }
}
