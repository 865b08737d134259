/*
 * Creates the statistics form before the main form, whose handlers reach it through
 * Program.staticForm, then runs the message loop on the main form.
 */
using System;
using System.Windows.Forms;

namespace COMTool {
    static class Program {
        public static MainForm mainForm;
        public static StaticForm staticForm;

        [STAThread]
        static void Main()
        {
            staticForm = new StaticForm();
            mainForm = new MainForm();
            Application.Run(mainForm);
        }
    }
}
