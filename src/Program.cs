/*
 * Entry point of the tile server. Main reads command-line flags into the static settings that the
 * controllers and MetaReader use. It then starts the JSON TCP controller, or the HTTP controller
 * with -wms, both on the same port, and may hide the console. Finally it runs a tray icon whose
 * Close item ends the process.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Runtime.InteropServices;

namespace tileserver
{
    class Program
    {
        /// <summary>
        /// Show-command values for ShowWindow; only SW_HIDE is passed.
        /// </summary>
        private const int SW_HIDE = 0;

        private const int SW_SHOW = 5;

        [DllImport("kernel32.dll")]
        static extern IntPtr GetConsoleWindow();

        [DllImport("user32.dll")]

        static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        public static string folder="";
        public static string fileExtension=".meta";
        public static int cache = 0;
        public static int port = 0;
        public static int TILE_SIZE = 256;
        public static ControllerJSON controllerJSON=null;
        public static ControllerHTTP controllerHTTP=null;
   
        private static bool existsParameter(String[] args, String parameter)
        {
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i].Equals(parameter))
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Returns the argument after the first exact match, or null if the flag is absent; a flag
        /// given as the last argument throws IndexOutOfRangeException.
        /// </summary>
        private static String getParameter(String[] args, String parameter)
        {
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i].Equals(parameter))
                    return args[i + 1];
            }
            return null;
        }
        static void Main(string[] args)
        {
            if (existsParameter(args, "-name"))
                Console.Title = getParameter(args, "-name");
            if (existsParameter(args, "-extension"))
                fileExtension = getParameter(args,"-extension");
            // A missing -port makes int.Parse(null) throw, so Main ends before any controller
            // starts; a missing -folder leaves folder null.
            folder=getParameter(args, "-folder");
            port=int.Parse(getParameter(args, "-port"));
            if (existsParameter(args, "-tilesize"))
                Mercator.TILE_SIZE=TILE_SIZE=int.Parse(getParameter(args,"-tilesize"));
            if (existsParameter(args, "-cache"))
                cache=int.Parse(getParameter(args, "-cache"));
            if (!existsParameter(args, "-wms"))
                controllerJSON=new ControllerJSON();
            else
                controllerHTTP = new ControllerHTTP(port);
            if (existsParameter(args, "-hide"))
            {
                Console.WriteLine("Hide");
                var handle = GetConsoleWindow();
               // Hide
                ShowWindow(handle, SW_HIDE);
            }
           
            // Application.Run blocks in the tray icon's message loop until Application.Exit.
            // Environment.Exit then ends the process, including the listener threads, which are
            // foreground threads and would otherwise keep it alive.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MyApplicationContext());
            Environment.Exit(0);
            Application.Run();
        }
        /// <summary>
        /// Holds the tray icon that keeps the message loop alive. Double-clicking shows a balloon
        /// for 10 seconds, and Close asks for confirmation with No preselected.
        /// </summary>
        private class MyApplicationContext : ApplicationContext
        {
            //Component declarations
            private NotifyIcon TrayIcon;
            private ContextMenuStrip TrayIconContextMenu;
            private ToolStripMenuItem CloseMenuItem;
            public MyApplicationContext()
            {
                Application.ApplicationExit += new EventHandler(this.OnApplicationExit);
                InitializeComponent();
                TrayIcon.Visible = true;
            }
            private void InitializeComponent()
            {
                TrayIcon = new NotifyIcon();
                TrayIcon.BalloonTipIcon = ToolTipIcon.Info;
                TrayIcon.BalloonTipTitle = "Tile server";
                TrayIcon.BalloonTipText = "Provide gis tile service";
                TrayIcon.Text = "Tile server";
                TrayIcon.Icon = new Icon("tileserver.ico");
                TrayIcon.DoubleClick += TrayIcon_DoubleClick;
                TrayIconContextMenu = new ContextMenuStrip();
                CloseMenuItem = new ToolStripMenuItem();
                TrayIconContextMenu.SuspendLayout();
                TrayIconContextMenu.Items.AddRange(new ToolStripItem[] { this.CloseMenuItem });
                TrayIconContextMenu.Name = "TrayIconContextMenu";
                TrayIconContextMenu.Size = new Size(153, 70);
                CloseMenuItem.Name = "CloseMenuItem";
                CloseMenuItem.Size = new Size(152, 22);
                CloseMenuItem.Text = "Close";
                CloseMenuItem.Click += new EventHandler(CloseMenuItem_Click);
                TrayIconContextMenu.ResumeLayout(false);
                TrayIcon.ContextMenuStrip = TrayIconContextMenu;
            }
            void OnApplicationExit(object sender, EventArgs e)
            {
                //Cleanup so that the icon will be removed when the application is closed
                TrayIcon.Visible = false;
            }
            void TrayIcon_DoubleClick(object sender, EventArgs e)
            {
                TrayIcon.ShowBalloonTip(10000);
            }
            void CloseMenuItem_Click(object sender, EventArgs e)
            {
                DialogResult result = MessageBox.Show("Do you really want to close?", "Are you sure?", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2);
                if (result == DialogResult.Yes)
                {
                    Application.Exit();
                }
            }
        }
    }
}
