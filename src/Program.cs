/*
 * Starts the program by running the HOHOSERVER form on an STA thread.
 */
using System;
using System.Windows.Forms;

namespace RALLAZO
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new HOHOSERVER());
        }
    }
}
