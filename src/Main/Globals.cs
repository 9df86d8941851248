namespace PelneRio
{
   using System;
   using System.IO;
   using System.Threading;
   using System.Windows.Forms;
   using PelneRio.UI;
   using TradeMagic.Cbi;

   public class Globals
   {
      [STAThread]
      static void Main(string[] args)
      {
         Thread.CurrentThread.Name = "PelneRio UI";

         TradeMagic.Cbi.Globals.InstallDir = Directory.GetParent(Application.StartupPath) + @"\";
         TradeMagic.Cbi.Globals.AppId = "PelneRio";
         TradeMagic.Cbi.Globals.VendorCode = "00000000-0000-0000-0000-000000000000";

         Application.Run(new MainWindow());
      }
   }
}
