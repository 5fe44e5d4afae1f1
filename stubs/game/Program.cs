// Stand-in for the game client (Ragnarok.exe / Ragexe.exe): the real game is not rebuilt here.
// Opens one visible window titled "Ragnarok" (a title the launchers accept as the game's window:
// not an error title) and stays up until it is closed. Prints its arguments and working folder
// into the window, so a run shows what the launcher passed.
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace GameStandIn
{
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            var form = new Form();
            form.Text = "Ragnarok";
            form.ClientSize = new Size(640, 480);
            form.StartPosition = FormStartPosition.CenterScreen;
            form.BackColor = Color.Black;
            var label = new Label();
            label.Dock = DockStyle.Fill;
            label.ForeColor = Color.White;
            label.Text = "Ragnarok (stand-in)\r\nargs: " + string.Join(" ", args) + "\r\ncwd: " + Directory.GetCurrentDirectory();
            form.Controls.Add(label);
            Application.Run(form);
        }
    }
}
