namespace PelneRio
{
   using System;
   using System.Collections;
   using System.ComponentModel;
   using System.Diagnostics;
   using System.Globalization;
   using System.IO;
   using System.Security.Cryptography;
   using System.Text;
   using System.Threading;
   using System.Windows.Forms;
   using PelneRio.UI;
   using TradeMagic.Cbi;

   /// <summary>
   /// State shared by the UI thread, the file watcher thread and pool threads.
   /// </summary>
   public class Globals
   {
      private static Settings settings = null;
      private static readonly object settingsLock = new object();
      /// <summary>
      /// Fixed salt: a password always encrypts to the same text, and changing the salt makes
      /// stored passwords unreadable.
      /// </summary>
      private static readonly byte[] cipherSalt = Encoding.ASCII.GetBytes("TradeBullet.xml");

      /// <summary>
      /// Random numbers for order tokens.
      /// </summary>
      public static Random Tokenizer = new Random();

      /// <summary>
      /// Orders waiting to be validated and sent (OrderParser).
      /// </summary>
      public static Queue OrdersQueued = Queue.Synchronized(new Queue());

      /// <summary>
      /// Orders waiting for their e-mail confirmation: token to OrderValidator.
      /// </summary>
      public static Hashtable OrdersPending = Hashtable.Synchronized(new Hashtable());

      /// <summary>
      /// Raised on the UI thread for errors and invalid orders.
      /// </summary>
      public static event ErrorEventHandler Error;

      /// <summary>
      /// Raised on the UI thread for connection messages.
      /// </summary>
      public static event ConnectionEventHandler Connection;

      /// <summary>
      /// Raised on the UI thread when an order is added to or removed from the pending orders.
      /// </summary>
      public static event PendingOrdersEventHandler PendingOrders;

      /// <summary>
      /// Raised on the UI thread when an order is added to or removed from the queued orders.
      /// </summary>
      public static event OrderQueueEventHandler OrderQueue;

      /// <summary>
      /// Raises one of the events above with its arguments.
      /// </summary>
      public delegate void ErrorDelegate(ErrorEventArgs e);
      public delegate void ConnectionDelegate(ConnectionEventArgs e);
      public delegate void PendingOrdersDelegate(PendingOrdersEventArgs e);
      public delegate void OrderQueueDelegate(OrderQueueEventArgs e);

      /// <summary>
      /// Passed to SynchronizeInvoke so the events are raised on the UI thread rather than on the
      /// worker that reports them.
      /// </summary>
      public static ErrorDelegate errorDelegate = new ErrorDelegate(SendErrorEvent);
      public static ConnectionDelegate connectionDelegate = new ConnectionDelegate(SendConnectionEvent);
      public static PendingOrdersDelegate pendingOrdersDelegate = new PendingOrdersDelegate(SendPendingOrderEvent);
      public static OrderQueueDelegate orderQueueDelegate = new OrderQueueDelegate(SendOrderQueueEvent);

      /// <summary>
      /// The folder of TradeBullet.xml, the one Main gives TradeMagic.
      /// </summary>
      public static string InstallDir
      {
         get
         {
            return TradeMagic.Cbi.Globals.InstallDir;
         }
      }

      /// <summary>
      /// The program's settings, read from TradeBullet.xml on first use.
      /// </summary>
      public static Settings Settings
      {
         get
         {
            // The lock makes two threads that read Settings first share one instance.
            lock(settingsLock)
            {
               if(settings == null)
               {
                  settings = new Settings();
               }
            }
            return settings;
         }
      }

      public static void SendErrorEvent(ErrorEventArgs e)
      {
         // With no handler attached, the event is dropped.
         if(Error != null)
         {
            Error(e.Sender, e);
         }
      }

      public static void SendConnectionEvent(ConnectionEventArgs e)
      {
         if(Connection != null)
         {
            Connection(e.Sender, e);
         }
      }

      public static void SendPendingOrderEvent(PendingOrdersEventArgs e)
      {
         if(PendingOrders != null)
         {
            PendingOrders(e.Sender, e);
         }
      }

      public static void SendOrderQueueEvent(OrderQueueEventArgs e)
      {
         if(OrderQueue != null)
         {
            OrderQueue(e.Sender, e);
         }
      }

      /// <summary>
      /// Hands the order to the broker.
      /// </summary>
      public static void SendOrder(Order order)
      {
         order.Send();
      }

      /// <summary>
      /// Encrypts a password for TradeBullet.xml (Base64 text).
      /// </summary>
      public static string Encrypt(string text)
      {
         // Empty stays empty, so an unset password is stored as empty text and not as cipher text.
         if(text.Length == 0)
         {
            return text;
         }
         byte[] plain = Encoding.UTF8.GetBytes(text);
         using(ICryptoTransform encryptor = Cipher().CreateEncryptor())
         {
            return Convert.ToBase64String(encryptor.TransformFinalBlock(plain, 0, plain.Length));
         }
      }

      /// <summary>
      /// Decrypts a password that Encrypt made.
      /// </summary>
      public static string Decrypt(string text)
      {
         // Empty text means no password; any other text must be Base64 made by Encrypt, or
         // FromBase64String throws.
         if(text.Length == 0)
         {
            return text;
         }
         byte[] encrypted = Convert.FromBase64String(text);
         using(ICryptoTransform decryptor = Cipher().CreateDecryptor())
         {
            return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(encrypted, 0, encrypted.Length));
         }
      }

      private static Aes Cipher()
      {
         // Key and IV both come from one PBKDF2 run of 1000 iterations: the first 32 bytes are the
         // key and the next 16 the IV. Changing the password source, the salt or the counts makes
         // stored passwords unreadable.
         Rfc2898DeriveBytes key = new Rfc2898DeriveBytes(TradeMagic.Cbi.Globals.AppId + TradeMagic.Cbi.Globals.VendorCode, cipherSalt, 1000);
         Aes aes = Aes.Create();
         aes.Key = key.GetBytes(32);
         aes.IV = key.GetBytes(16);
         return aes;
      }

      /// <summary>
      /// The license status of that name; Unknown for any other text.
      /// </summary>
      public static LicenseStatus TextToLicense(string text)
      {
         // IsDefined needs the exact, case-sensitive name, so Parse cannot throw here.
         if(Enum.IsDefined(typeof(LicenseStatus), text))
         {
            return (LicenseStatus)Enum.Parse(typeof(LicenseStatus), text);
         }
         return LicenseStatus.Unknown;
      }

      /// <summary>
      /// The text with its first character in upper case.
      /// </summary>
      public static string FirstCharUpperCase(string text)
      {
         if(text.Length == 0)
         {
            return text;
         }
         // Only the first character changes, using the current culture, e.g. "place" gives
         // "Place".
         return text.Substring(0, 1).ToUpper(CultureInfo.CurrentCulture) + text.Substring(1);
      }

      /// <summary>
      /// Opens the address in the browser; false when none starts.
      /// </summary>
      public static bool OpenBrowser(Uri uri)
      {
         try
         {
            // The shell opens the address with its default handler; Win32Exception means none
            // could start.
            Process.Start(uri.AbsoluteUri);
            return true;
         }
         catch(Win32Exception)
         {
            return false;
         }
      }

      /// <summary>
      /// Windows Forms needs the UI thread to be single-threaded apartment.
      /// </summary>
      [STAThread]
      static void Main(string[] args)
      {
         Thread.CurrentThread.Name = "PelneRio UI";

         // Parent of the executable's folder, with a trailing separator; it must be set before
         // anything reads InstallDir.
         TradeMagic.Cbi.Globals.InstallDir = Directory.GetParent(Application.StartupPath).FullName + Path.DirectorySeparatorChar;
         // AppId and VendorCode also feed the key in Cipher, so changing them makes stored
         // passwords unreadable.
         TradeMagic.Cbi.Globals.AppId = "PelneRio";
         TradeMagic.Cbi.Globals.VendorCode = "00000000-0000-0000-0000-000000000000";

         Application.Run(new MainWindow());
      }
   }
}
