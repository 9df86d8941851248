/*
 * Keeps the program's options as child elements of a PelneRio root in TradeBullet.xml under
 * Globals.InstallDir, and exposes them as typed properties. The constructor creates the file if it
 * is absent. It then pulls each key once through GetSetting, converts the text to bool, int, enum
 * or DateTime with the invariant culture, and caches the result in a field. Getters return only
 * the cached field; setters first write the value through SaveSetting, which reloads, edits and
 * rewrites the whole file, and then update the field. GetSetting falls back to Default when a key
 * is absent or the file fails to parse, and the four password keys go through Globals.Encrypt on
 * save and Globals.Decrypt on load.
 */
using System;
using System.IO;
using System.Management;
using System.Xml;
using System.Diagnostics;
using System.Globalization;
using System.Windows.Forms;
using TradeMagic.Cbi;

namespace PelneRio
{
	/// <summary>
	/// Holds one cached field per stored key. Property reads never touch the file, so changes made
	/// to it after construction are not seen until a new instance is built.
	/// </summary>
	public class Settings
	{
		#region Fields

		/// <summary>
		/// Boolean options, stored in the file as the text of bool.TrueString or bool.FalseString.
		/// </summary>
		private bool mAutoLogin, mAutoTrade, mIgnoreDuplicateOrders, mProcessFilesAtStartup,
			mSendOrderReports, mSmtpEnabled, mPopEnabled, mSendInvalidOrderReports, mOrderConfirmations,
			mOrderConfirmationsDialog, mOrderConfirmationsEmail, mSendErrorReports,
			mSendExecutionReports, mSendConnectionReports,
			mSmtpServerRequiresAuthorization, mSmtpUsePopSettings, mSmtpUseCustomLogon, mAcceptEmailOrders,
			mAcceptTextFileOrders, mIgnoreOldOrders, mCreateSimAccount, mEodMaintenance, mAutoLogOff,
			mAutoLogBack, mEodCancelOrders, mEodClosePositions, mSoundsEnabled, mCollective2Enabled,
			mTradeStation8, mTradeStation2000;

		/// <summary>
		/// String options stored verbatim as element text. The exception is the password fields:
		/// they hold whatever Globals.Decrypt returned, while the file holds Globals.Encrypt
		/// output.
		/// </summary>
		private string mTradeStationAccount, mFileWatcherPath, mOrderPassword, mSmtpFrom,
			mSmtpTo, mPopServer, mPopLogin, mPopPassword, mSmtpServer, mSmtpLogin, mSmtpPassword, 
			mLoginBroker, mLoginMode, mRegistrationEmail, mRegistrationFirstName, 
			mRegistrationLastName, mEodAccount,	mSoundNewOrder,
			mSoundExecution, mSoundCancelled, mSoundInvalid, mSoundConnected, mSoundDisconnected,
			mSoundError, mCollective2Login, mCollective2Password, mCollective2Account;

		/// <summary>
		/// Integer options, stored as invariant-culture digits. Convert.ToInt32 rejects anything
		/// else, so a value such as "4.5" or an empty element makes the constructor throw
		/// FormatException.
		/// </summary>
		private int mPopInterval, mSmtpInterval, mPopServerPort, mPopTimeout, mSmtpServerPort,
			mSmtpTimeout, mIgnoreInterval, mLogLevel, mTradeStationQtyMult, mSimAccounts;

		/// <summary>
		/// Stored as the enum's underlying integer rather than its name, and cast back without a
		/// range check, so an integer with no matching member still loads.
		/// </summary>
		private TradeStationOrderOption mTradeStation8OrderOption;

		#endregion

		#region Constructor

		/// <summary>
		/// When the executable path contains devenv.exe, the early return leaves every field at its
		/// language default (false, null, 0, DateTime.MinValue) rather than at the values Default
		/// supplies. Otherwise each key is loaded in a fixed order. A value that fails to convert,
		/// such as "yes" for a bool, throws FormatException out of the constructor, because only
		/// XmlException is caught.
		/// </summary>
		public Settings()
		{
			// If the executable is Devenv.exe, don't use options as spelled out in
			// InstallDir\PelneRio.xml  Instead, use the default values
			if (Application.ExecutablePath.ToLower().IndexOf("devenv.exe") > -1) return;

			// If file doesn't exist, create a blank one
			if ( ! File.Exists(Path.Combine(Globals.InstallDir, "TradeBullet.xml")))
			{
				// Writes a document holding only an XML declaration and an empty PelneRio root,
				// the shape that GetSetting and SaveSetting index into. Every key then comes from
				// Default until a setter writes it.
				try
				{
					// Open stream
					XmlDocument document = new XmlDocument();

					// Create empty document
					document.LoadXml("<PelneRio></PelneRio>");

					// Insert processing instructions at beginning
					document.InsertBefore(document.CreateXmlDeclaration("1.0", "utf-8", null), document.DocumentElement);

					// Save xml
					document.Save(Path.Combine(Globals.InstallDir, "TradeBullet.xml"));
				}
				catch (XmlException e)
				{
					// Only XmlException is handled here. A failure inside document.Save, such as a
					// missing directory or denied access, surfaces as an IO or access exception
					// and leaves the constructor.
					Trace.WriteLine("Could not create " + Globals.InstallDir + @"\TradeBullet.xml: " + 
						e.Message + "  PelneRio will use default Options values");
				}
			}

			// Get options from xml file
			mTradeStation8OrderOption = (TradeStationOrderOption) Convert.ToInt32(GetSetting("TradeStation8OrderOption", false), CultureInfo.InvariantCulture);	
			// Each read below goes through GetSetting, which loads and parses the whole file
			// again, so construction parses the file once per key.
			mAutoLogin				  = Convert.ToBoolean		 (GetSetting("AutoLogin", false), CultureInfo.InvariantCulture);
			mAutoTrade				  = Convert.ToBoolean		 (GetSetting("AutoTrade", false), CultureInfo.InvariantCulture);
			mIgnoreDuplicateOrders	  = Convert.ToBoolean		 (GetSetting("IgnoreDuplicateOrders", false), CultureInfo.InvariantCulture);
			mProcessFilesAtStartup	  = Convert.ToBoolean		 (GetSetting("ProcessFilesAtStartup", false), CultureInfo.InvariantCulture);
			mSendOrderReports		  = Convert.ToBoolean		 (GetSetting("SendOrderReports", false), CultureInfo.InvariantCulture);
			mSendExecutionReports	  = Convert.ToBoolean		 (GetSetting("SendExecutionReports", false), CultureInfo.InvariantCulture);
			mSendInvalidOrderReports  = Convert.ToBoolean		 (GetSetting("SendInvalidOrderReports", false), CultureInfo.InvariantCulture);
			mSendErrorReports		  = Convert.ToBoolean		 (GetSetting("SendErrorReports", false), CultureInfo.InvariantCulture);
			mSendConnectionReports	  = Convert.ToBoolean		 (GetSetting("SendConnectionReports", false), CultureInfo.InvariantCulture);
			mOrderConfirmations		  = Convert.ToBoolean		 (GetSetting("OrderConfirmations", false), CultureInfo.InvariantCulture);
			mOrderConfirmationsDialog = Convert.ToBoolean		 (GetSetting("OrderConfirmationsDialog", false), CultureInfo.InvariantCulture);
			mOrderConfirmationsEmail  = Convert.ToBoolean		 (GetSetting("OrderConfirmationsEmail", false), CultureInfo.InvariantCulture);
			// The password keys pass true so that their stored text runs through Globals.Decrypt.
			// This flag must match the one the setter for the same key passes to SaveSetting.
			mOrderPassword			  = GetSetting("OrderPassword", true);	
			mSmtpEnabled			  = Convert.ToBoolean (GetSetting("SmtpEnabled", false), CultureInfo.InvariantCulture);
			mPopEnabled			      = Convert.ToBoolean (GetSetting("PopEnabled", false), CultureInfo.InvariantCulture);	
			mSmtpServerRequiresAuthorization = Convert.ToBoolean (GetSetting("SmtpServerRequiresAuthorization", false), CultureInfo.InvariantCulture);	
			mSmtpUsePopSettings		  = Convert.ToBoolean (GetSetting("SmtpUsePopSettings", false), CultureInfo.InvariantCulture);	
			mSmtpUseCustomLogon		  = Convert.ToBoolean (GetSetting("SmtpUseCustomLogon", false), CultureInfo.InvariantCulture);	
			mAcceptEmailOrders		  = Convert.ToBoolean (GetSetting("AcceptEmailOrders", false), CultureInfo.InvariantCulture);	
			mAcceptTextFileOrders	  = Convert.ToBoolean (GetSetting("AcceptTextFileOrders", false), CultureInfo.InvariantCulture);	
			mIgnoreOldOrders		  = Convert.ToBoolean (GetSetting("IgnoreOldOrders", false), CultureInfo.InvariantCulture);	
			mCreateSimAccount		  = Convert.ToBoolean (GetSetting("CreateSimAccount", false), CultureInfo.InvariantCulture);	
			mEodMaintenance			  = Convert.ToBoolean (GetSetting("EodMaintenance", false), CultureInfo.InvariantCulture);	
			mAutoLogOff				  = Convert.ToBoolean (GetSetting("AutoLogOff", false), CultureInfo.InvariantCulture);	
			mAutoLogBack			  = Convert.ToBoolean (GetSetting("AutoLogBack", false), CultureInfo.InvariantCulture);	
			mEodClosePositions		  = Convert.ToBoolean (GetSetting("EodClosePositions", false), CultureInfo.InvariantCulture);	
			mEodCancelOrders		  = Convert.ToBoolean (GetSetting("EodCancelOrders", false), CultureInfo.InvariantCulture);
			mSoundsEnabled			  = Convert.ToBoolean (GetSetting("SoundsEnabled", false), CultureInfo.InvariantCulture);	
			mCollective2Enabled		  = Convert.ToBoolean (GetSetting("Collective2Enabled", false), CultureInfo.InvariantCulture);	
			mTradeStation8			  = Convert.ToBoolean (GetSetting("TradeStation8", false), CultureInfo.InvariantCulture);
			mTradeStation2000		  = Convert.ToBoolean (GetSetting("TradeStation2000", false), CultureInfo.InvariantCulture);
			mFileWatcherPath		  = GetSetting("FileWatcherPath", false);
			mSmtpFrom				  = GetSetting("SmtpFrom", false);
			mSmtpTo					  = GetSetting("SmtpTo", false);
			mPopServer				  = GetSetting("PopServer", false);
			mPopLogin				  = GetSetting("PopLogin", false);
			mPopPassword			  = GetSetting("PopPassword", true);
			mSmtpServer				  = GetSetting("SmtpServer", false);
			mSmtpLogin				  = GetSetting("SmtpLogin", false);
			mSmtpPassword			  = GetSetting("SmtpPassword", true);
			mLoginBroker			  = GetSetting("LoginBroker", false);
			mLoginMode				  = GetSetting("LoginMode", false);
			mRegistrationEmail		  = GetSetting("RegistrationEmail", false);
			mRegistrationFirstName	  = GetSetting("RegistrationFirstName", false);
			mRegistrationLastName	  = GetSetting("RegistrationLastName", false);
			// RegistrationStatus is stored as text and turned into a LicenseStatus by
			// Globals.TextToLicense; the setter writes it back with the enum's ToString.
			mRegistrationStatus		  = Globals.TextToLicense(GetSetting("RegistrationStatus", false));
			mRegistrationKey		  = GetSetting("RegistrationKey", false);
			mEodAccount				  = GetSetting("EodAccount", false);
			mSoundNewOrder			  = GetSetting("SoundNewOrder", false);
			mSoundExecution			  = GetSetting("SoundExecution", false);
			mSoundCancelled			  = GetSetting("SoundCancelled", false);
			mSoundInvalid			  = GetSetting("SoundInvalid", false);
			mSoundConnected			  = GetSetting("SoundConnected", false);
			mSoundDisconnected		  = GetSetting("SoundDisconnected", false);
			mSoundError				  = GetSetting("SoundError", false);
			mCollective2Login		  = GetSetting("Collective2Login", false);
			mCollective2Password	  = GetSetting("Collective2Password", true);
			mCollective2Account		  = GetSetting("Collective2Account", false);
			mTradeStationAccount	  = GetSetting("TradeStationAccount", false);
			
			// LogLevel is read after most keys. While those earlier keys are read, mLogLevel is
			// still 0, so GetSetting's missing-key trace, which needs a level above 2, stays
			// silent for them.
			mLogLevel				  = Convert.ToInt32 (GetSetting("LogLevel", false), CultureInfo.InvariantCulture);
			mPopInterval			  = Convert.ToInt32 (GetSetting("PopInterval", false), CultureInfo.InvariantCulture);
			mSmtpInterval			  = Convert.ToInt32 (GetSetting("SmtpInterval", false), CultureInfo.InvariantCulture);
			mPopServerPort			  = Convert.ToInt32 (GetSetting("PopServerPort", false), CultureInfo.InvariantCulture);
			mPopTimeout				  = Convert.ToInt32 (GetSetting("PopTimeout", false), CultureInfo.InvariantCulture);
			mSmtpServerPort			  = Convert.ToInt32 (GetSetting("SmtpServerPort", false), CultureInfo.InvariantCulture);
			mSmtpTimeout			  = Convert.ToInt32 (GetSetting("SmtpTimeout", false), CultureInfo.InvariantCulture);
			mIgnoreInterval			  = Convert.ToInt32 (GetSetting("IgnoreInterval", false), CultureInfo.InvariantCulture);
			mTradeStationQtyMult	  = Convert.ToInt32 (GetSetting("TradeStationQtyMult", false), CultureInfo.InvariantCulture);
			mSimAccounts			  = Convert.ToInt32 (GetSetting("SimAccounts", false), CultureInfo.InvariantCulture);

			// ParseExact accepts only the exact yyyy-MM-dd shape and throws FormatException on
			// anything else. The default is today's date, so a missing key yields an expiry of
			// today at midnight.
			mRegistrationExpiry		  = DateTime.ParseExact(GetSetting("RegistrationExpiry", false), "yyyy-MM-dd", CultureInfo.InvariantCulture);

			// With a time-only format, ParseExact fills in the current date, so a stored "16:15"
			// becomes today at 16:15. If the key is missing, the default text is "00:00".
			mLogOffTime				  = DateTime.ParseExact(GetSetting("LogOffTime", false), "HH:mm", CultureInfo.InvariantCulture);
			mEodTime				  = DateTime.ParseExact(GetSetting("EodTime", false), "HH:mm", CultureInfo.InvariantCulture);
		}
		
		#endregion

		#region Properties

		// TradeStation stuff

			public TradeStationOrderOption TradeStation8OrderOption
			{
				// Returns the value cached at construction or by the last set; the file is not
				// reread.
				get {return mTradeStation8OrderOption;}
				set
				{
					// Convert.ToInt32 on the enum yields its underlying number, which is the
					// integer form the constructor casts back. Storing the name instead would make
					// that Convert.ToInt32 read throw.
					SaveSetting("TradeStation8OrderOption", Convert.ToInt32(value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture), false);
					mTradeStation8OrderOption = value;
				}
			}

		// Now with the Bool's

			public bool AutoLogin
			{
				// Like every getter here, this reflects only this instance's cache, not the
				// current file contents.
				get {return mAutoLogin;}
				set
				{
					// Every setter keeps this order: persist first, then update the field. If
					// SaveSetting throws anything other than XmlException, the field keeps its old
					// value. An XmlException is only traced, so the field changes even though the
					// file did not.
					SaveSetting("AutoLogin", value ? bool.TrueString : bool.FalseString, false);
					mAutoLogin = value;
				}
			}

			/// <summary>
			/// Defaults to True when the key is missing, unlike AutoLogin.
			/// </summary>
			public bool AutoTrade
			{
				get {return mAutoTrade;}
				set
				{
					// bool.TrueString and bool.FalseString are "True" and "False", the forms
					// Convert.ToBoolean reads back in the constructor.
					SaveSetting("AutoTrade", value ? bool.TrueString : bool.FalseString, false);
					mAutoTrade = value;
				}
			}

			public bool IgnoreDuplicateOrders
			{
				get {return mIgnoreDuplicateOrders;}
				set
				{
					SaveSetting("IgnoreDuplicateOrders", value ? bool.TrueString : bool.FalseString, false);
					mIgnoreDuplicateOrders = value;
				}
			}

			/// <summary>
			/// Defaults to True when the key is missing.
			/// </summary>
			public bool ProcessFilesAtStartup
			{
				get {return mProcessFilesAtStartup;}
				set
				{
					SaveSetting("ProcessFilesAtStartup", value ? bool.TrueString : bool.FalseString, false);
					mProcessFilesAtStartup = value;
				}
			}

			public bool SmtpEnabled
			{
				get {return mSmtpEnabled;}
				set
				{
					SaveSetting("SmtpEnabled", value ? bool.TrueString : bool.FalseString, false);
					mSmtpEnabled = value;
				}
			}

			public bool PopEnabled
			{
				get {return mPopEnabled;}
				set
				{
					SaveSetting("PopEnabled", value ? bool.TrueString : bool.FalseString, false);
					mPopEnabled = value;
				}
			}

			public bool SendOrderReports
			{
				get {return mSendOrderReports;}
				set
				{
					SaveSetting("SendOrderReports", value ? bool.TrueString : bool.FalseString, false);
					mSendOrderReports = value;
				}
			}

			public bool SendExecutionReports
			{
				get {return mSendExecutionReports;}
				set
				{
					SaveSetting("SendExecutionReports", value ? bool.TrueString : bool.FalseString, false);
					mSendExecutionReports = value;
				}
			}

			public bool OrderConfirmations
			{
				get {return mOrderConfirmations;}
				set
				{
					SaveSetting("OrderConfirmations", value ? bool.TrueString : bool.FalseString, false);
					mOrderConfirmations = value;
				}
			}

			/// <summary>
			/// Defaults to True when the key is missing, while OrderConfirmations and
			/// OrderConfirmationsEmail default to False.
			/// </summary>
			public bool OrderConfirmationsDialog
			{
				get {return mOrderConfirmationsDialog;}
				set
				{
					SaveSetting("OrderConfirmationsDialog", value ? bool.TrueString : bool.FalseString, false);
					mOrderConfirmationsDialog = value;
				}
			}

			public bool OrderConfirmationsEmail
			{
				get {return mOrderConfirmationsEmail;}
				set
				{
					SaveSetting("OrderConfirmationsEmail", value ? bool.TrueString : bool.FalseString, false);
					mOrderConfirmationsEmail = value;
				}
			}

			public bool SendErrorReports
			{
				get {return mSendErrorReports;}
				set
				{
					SaveSetting("SendErrorReports", value ? bool.TrueString : bool.FalseString, false);
					mSendErrorReports = value;
				}
			}

			public bool SendConnectionReports
			{
				get {return mSendConnectionReports;}
				set
				{
					SaveSetting("SendConnectionReports", value ? bool.TrueString : bool.FalseString, false);
					mSendConnectionReports = value;
				}
			}

			public bool SendInvalidOrderReports
			{
				get {return mSendInvalidOrderReports;}
				set
				{
					SaveSetting("SendInvalidOrderReports", value ? bool.TrueString : bool.FalseString, false);
					mSendInvalidOrderReports = value;
				}
			}

			public bool SmtpServerRequiresAuthorization
			{
				get {return mSmtpServerRequiresAuthorization;}
				set
				{
					SaveSetting("SmtpServerRequiresAuthorization", value ? bool.TrueString : bool.FalseString, false);
					mSmtpServerRequiresAuthorization = value;
				}
			}

			/// <summary>
			/// Defaults to True when the key is missing; SmtpUseCustomLogon defaults to False.
			/// </summary>
			public bool SmtpUsePopSettings
			{
				get {return mSmtpUsePopSettings;}
				set
				{
					SaveSetting("SmtpUsePopSettings", value ? bool.TrueString : bool.FalseString, false);
					mSmtpUsePopSettings = value;
				}
			}

			public bool SmtpUseCustomLogon
			{
				get {return mSmtpUseCustomLogon;}
				set
				{
					SaveSetting("SmtpUseCustomLogon", value ? bool.TrueString : bool.FalseString, false);
					mSmtpUseCustomLogon = value;
				}
			}

			public bool AcceptEmailOrders
			{
				get {return mAcceptEmailOrders;}
				set
				{
					SaveSetting("AcceptEmailOrders", value ? bool.TrueString : bool.FalseString, false);
					mAcceptEmailOrders = value;
				}
			}

			public bool AcceptTextFileOrders
			{
				get {return mAcceptTextFileOrders;}
				set
				{
					SaveSetting("AcceptTextFileOrders", value ? bool.TrueString : bool.FalseString, false);
					mAcceptTextFileOrders = value;
				}
			}

			public bool IgnoreOldOrders
			{
				get {return mIgnoreOldOrders;}
				set
				{
					SaveSetting("IgnoreOldOrders", value ? bool.TrueString : bool.FalseString, false);
					mIgnoreOldOrders = value;
				}
			}

			public bool CreateSimAccount
			{
				get {return mCreateSimAccount;}
				set
				{
					SaveSetting("CreateSimAccount", value ? bool.TrueString : bool.FalseString, false);
					mCreateSimAccount = value;
				}
			}

			public bool EodMaintenance
			{
				get {return mEodMaintenance;}
				set
				{
					SaveSetting("EodMaintenance", value ? bool.TrueString : bool.FalseString, false);
					mEodMaintenance = value;
				}
			}

			public bool AutoLogOff
			{
				get {return mAutoLogOff;}
				set
				{
					SaveSetting("AutoLogOff", value ? bool.TrueString : bool.FalseString, false);
					mAutoLogOff = value;
				}
			}

			public bool AutoLogBack
			{
				get {return mAutoLogBack;}
				set
				{
					SaveSetting("AutoLogBack", value ? bool.TrueString : bool.FalseString, false);
					mAutoLogBack = value;
				}
			}

			public bool EodCancelOrders
			{
				get {return mEodCancelOrders;}
				set
				{
					SaveSetting("EodCancelOrders", value ? bool.TrueString : bool.FalseString, false);
					mEodCancelOrders = value;
				}
			}

			public bool EodClosePositions
			{
				get {return mEodClosePositions;}
				set
				{
					SaveSetting("EodClosePositions", value ? bool.TrueString : bool.FalseString, false);
					mEodClosePositions = value;
				}
			}

			public bool SoundsEnabled
			{
				get {return mSoundsEnabled;}
				set
				{
					SaveSetting("SoundsEnabled", value ? bool.TrueString : bool.FalseString, false);
					mSoundsEnabled = value;
				}
			}

			public bool Collective2Enabled
			{
				get {return mCollective2Enabled;}
				set
				{
					SaveSetting("Collective2Enabled", value ? bool.TrueString : bool.FalseString, false);
					mCollective2Enabled = value;
				}
			}

			public bool TradeStation8
			{
				get {return mTradeStation8;}
				set
				{
					SaveSetting("TradeStation8", value ? bool.TrueString : bool.FalseString, false);
					mTradeStation8 = value;
				}
			}

			public bool TradeStation2000
			{
				get {return mTradeStation2000;}
				set
				{
					SaveSetting("TradeStation2000", value ? bool.TrueString : bool.FalseString, false);
					mTradeStation2000 = value;
				}
			}

		// Now for the string's

			public string TradeStationAccount
			{
				// String setters write the value as given. XmlDocument escapes characters such as
				// < and & on save, and the reader unescapes them again on load.
				get {return mTradeStationAccount;}
				set
				{
					SaveSetting("TradeStationAccount", value, false);
					mTradeStationAccount = value;
				}
			}

			public string FileWatcherPath
			{
				get {return mFileWatcherPath;}
				set
				{
					SaveSetting("FileWatcherPath", value, false);
					mFileWatcherPath = value;
				}
			}

			public string SmtpFrom
			{
				get {return mSmtpFrom;}
				set
				{
					SaveSetting("SmtpFrom", value, false);
					mSmtpFrom = value;
				}
			}

			public string SmtpTo
			{
				get {return mSmtpTo;}
				set
				{
					SaveSetting("SmtpTo", value, false);
					mSmtpTo = value;
				}
			}

			public string PopServer
			{
				get {return mPopServer;}
				set
				{
					SaveSetting("PopServer", value, false);
					mPopServer = value;
				}
			}

			public string PopLogin
			{
				get {return mPopLogin;}
				set
				{
					SaveSetting("PopLogin", value, false);
					mPopLogin = value;
				}
			}

			public string PopPassword
			{
				get {return mPopPassword;}
				set
				{
					// PopPassword, SmtpPassword, OrderPassword and Collective2Password pass true.
					// The file then holds Globals.Encrypt output while the field keeps the value
					// exactly as assigned.
					SaveSetting("PopPassword", value, true);
					mPopPassword = value;
				}
			}

			public string SmtpServer
			{
				get {return mSmtpServer;}
				set
				{
					SaveSetting("SmtpServer", value, false);
					mSmtpServer = value;
				}
			}

			public string SmtpLogin
			{
				get {return mSmtpLogin;}
				set
				{
					SaveSetting("SmtpLogin", value, false);
					mSmtpLogin = value;
				}
			}

			public string SmtpPassword
			{
				get {return mSmtpPassword;}
				set
				{
					SaveSetting("SmtpPassword", value, true);
					mSmtpPassword = value;
				}
			}

			public string OrderPassword
			{
				get {return mOrderPassword;}
				set
				{
					SaveSetting("OrderPassword", value, true);
					mOrderPassword = value;
				}
			}

			public string LoginBroker
			{
				get {return mLoginBroker;}
				set
				{
					SaveSetting("LoginBroker", value, false);
					mLoginBroker = value;
				}
			}

			public string LoginMode
			{
				get {return mLoginMode;}
				set
				{
					SaveSetting("LoginMode", value, false);
					mLoginMode = value;
				}
			}

			public string RegistrationEmail
			{
				get {return mRegistrationEmail;}
				set
				{
					SaveSetting("RegistrationEmail", value, false);
					mRegistrationEmail = value;
				}
			}

			public string RegistrationFirstName
			{
				get {return mRegistrationFirstName;}
				set
				{
					SaveSetting("RegistrationFirstName", value, false);
					mRegistrationFirstName = value;
				}
			}

			public string RegistrationLastName
			{
				get {return mRegistrationLastName;}
				set
				{
					SaveSetting("RegistrationLastName", value, false);
					mRegistrationLastName = value;
				}
			}

			public string EodAccount
			{
				get {return mEodAccount;}
				set
				{
					SaveSetting("EodAccount", value, false);
					mEodAccount = value;
				}
			}

			/// <summary>
			/// Sound values default to bare file names with no directory part.
			/// </summary>
			public string SoundNewOrder
			{
				get {return mSoundNewOrder;}
				set
				{
					SaveSetting("SoundNewOrder", value, false);
					mSoundNewOrder = value;
				}
			}

			public string SoundExecution
			{
				get {return mSoundExecution;}
				set
				{
					SaveSetting("SoundExecution", value, false);
					mSoundExecution = value;
				}
			}

			public string SoundCancelled
			{
				get {return mSoundCancelled;}
				set
				{
					SaveSetting("SoundCancelled", value, false);
					mSoundCancelled = value;
				}
			}

			public string SoundInvalid
			{
				get {return mSoundInvalid;}
				set
				{
					SaveSetting("SoundInvalid", value, false);
					mSoundInvalid = value;
				}
			}

			public string SoundConnected
			{
				get {return mSoundConnected;}
				set
				{
					SaveSetting("SoundConnected", value, false);
					mSoundConnected = value;
				}
			}

			public string SoundDisconnected
			{
				get {return mSoundDisconnected;}
				set
				{
					SaveSetting("SoundDisconnected", value, false);
					mSoundDisconnected = value;
				}
			}

			public string SoundError
			{
				get {return mSoundError;}
				set
				{
					SaveSetting("SoundError", value, false);
					mSoundError = value;
				}
			}

			public string Collective2Login
			{
				get {return mCollective2Login;}
				set
				{
					SaveSetting("Collective2Login", value, false);
					mCollective2Login = value;
				}
			}

			public string Collective2Password
			{
				get {return mCollective2Password;}
				set
				{
					SaveSetting("Collective2Password", value, true);
					mCollective2Password = value;
				}
			}

			public string Collective2Account
			{
				get {return mCollective2Account;}
				set
				{
					SaveSetting("Collective2Account", value, false);
					mCollective2Account = value;
				}
			}

		// DateTime stuff

			private DateTime mRegistrationExpiry;
			
			/// <summary>
			/// Written in the same yyyy-MM-dd form the constructor parses; the time part of the
			/// value is dropped.
			/// </summary>
			public DateTime RegistrationExpiry
			{
				get {return mRegistrationExpiry;}
				set
				{
					SaveSetting("RegistrationExpiry", value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), false);
					mRegistrationExpiry = value;
				}
			}

			private DateTime mLogOffTime;

			/// <summary>
			/// Only hours and minutes are stored. Seconds and the date are dropped, and on the next
			/// load the date becomes the day of loading.
			/// </summary>
			public DateTime LogOffTime
			{
				get {return mLogOffTime;}
				set
				{
					SaveSetting("LogOffTime", value.ToString("HH:mm", CultureInfo.InvariantCulture), false);
					mLogOffTime = value;
				}
			}

			private DateTime mEodTime;

			/// <summary>
			/// Same HH:mm round trip as LogOffTime; a missing key gives midnight of the loading
			/// day.
			/// </summary>
			public DateTime EodTime
			{
				get {return mEodTime;}
				set
				{
					SaveSetting("EodTime", value.ToString("HH:mm", CultureInfo.InvariantCulture), false);
					mEodTime = value;
				}
			}

		// Various
			
			private LicenseStatus mRegistrationStatus;

			/// <summary>
			/// Saved as the enum's text through ToString. The constructor converts it back with
			/// Globals.TextToLicense, and the missing-key default is the text of
			/// LicenseStatus.Unknown.
			/// </summary>
			public LicenseStatus RegistrationStatus
			{
				get {return mRegistrationStatus;}
				set
				{
					SaveSetting("RegistrationStatus", value.ToString(CultureInfo.InvariantCulture), false);
					mRegistrationStatus = value;
				}
			}

			private string mRegistrationKey;

			/// <summary>
			/// Stored without encryption, unlike the password keys.
			/// </summary>
			public string RegistrationKey
			{
				get {return mRegistrationKey;}
				set
				{
					SaveSetting("RegistrationKey", value, false);
					mRegistrationKey = value;
				}
			}

		// Now with the int's

			public int PopInterval
			{
				// Integer setters write invariant digits, the form Convert.ToInt32 in the
				// constructor expects. No range is enforced, so zero and negative values are
				// stored as given.
				get {return mPopInterval;}
				set
				{
					SaveSetting("PopInterval", value.ToString(CultureInfo.InvariantCulture), false);
					mPopInterval = value;
				}
			}

			public int PopServerPort
			{
				get {return mPopServerPort;}
				set
				{
					SaveSetting("PopServerPort", value.ToString(CultureInfo.InvariantCulture), false);
					mPopServerPort = value;
				}
			}

			public int PopTimeout
			{
				get {return mPopTimeout;}
				set
				{
					SaveSetting("PopTimeout", value.ToString(CultureInfo.InvariantCulture), false);
					mPopTimeout = value;
				}
			}

			public int SmtpServerPort
			{
				get {return mSmtpServerPort;}
				set
				{
					SaveSetting("SmtpServerPort", value.ToString(CultureInfo.InvariantCulture), false);
					mSmtpServerPort = value;
				}
			}

			public int SmtpTimeout
			{
				get {return mSmtpTimeout;}
				set
				{
					SaveSetting("SmtpTimeout", value.ToString(CultureInfo.InvariantCulture), false);
					mSmtpTimeout = value;
				}
			}

			public int SmtpInterval
			{
				get {return mSmtpInterval;}
				set
				{
					SaveSetting("SmtpInterval", value.ToString(CultureInfo.InvariantCulture), false);
					mSmtpInterval = value;
				}
			}

			public int IgnoreInterval
			{
				get {return mIgnoreInterval;}
				set
				{
					SaveSetting("IgnoreInterval", value.ToString(CultureInfo.InvariantCulture), false);
					mIgnoreInterval = value;
				}
			}

			public int LogLevel
			{
				get {return mLogLevel;}
				set
				{
					SaveSetting("LogLevel", value.ToString(CultureInfo.InvariantCulture), false);
					mLogLevel = value;
				}
			}

			/// <summary>
			/// Defaults to 1 when the key is missing.
			/// </summary>
			public int TradeStationQtyMult
			{
				get {return mTradeStationQtyMult;}
				set
				{
					SaveSetting("TradeStationQtyMult", value.ToString(CultureInfo.InvariantCulture), false);
					mTradeStationQtyMult = value;
				}
			}

			/// <summary>
			/// Defaults to 1 when the key is missing.
			/// </summary>
			public int SimAccounts
			{
				get {return mSimAccounts;}
				set
				{
					SaveSetting("SimAccounts", value.ToString(CultureInfo.InvariantCulture), false);
					mSimAccounts = value;
				}
			}

		#endregion
		
		#region Methods

			/// <summary>
			/// Persists one key by reloading the whole file, creating the element under the root if
			/// needed, replacing its text and saving over the same path. Nothing is kept between
			/// calls, so each save starts from whatever the file held at that moment.
			/// </summary>
			private void SaveSetting(string key, string value, bool encrypt)
			{
				try
				{
					// Open stream
					XmlDocument document = new XmlDocument();
					// Needs the file and a PelneRio root to exist, which the constructor arranges.
					// A missing file raises FileNotFoundException, and a different root makes
					// document["PelneRio"] null. Neither is caught by the XmlException handler.
					XmlTextReader reader = new XmlTextReader(Path.Combine(Globals.InstallDir, "TradeBullet.xml"));
					// A null resolver keeps the reader from fetching external resources, such as a
					// DTD named in the file.
					reader.XmlResolver = null;
					try
					{
						document.Load(reader);
					}
					finally
					{
						// Closing in finally releases the file handle even when Load throws, and
						// before document.Save reopens the same path for writing.
						reader.Close();
					}

					// While we're at it, create any missing keys
					if (document["PelneRio"][key] == null)
					{
						// The indexer returns the first child element with that name. A new key is
						// appended at the end of the root, and if duplicates exist, only the first
						// is ever read or written.
						document["PelneRio"].AppendChild(document.CreateElement(key));
					}

					// Figure out if text should be encrypted
					if (encrypt)
					{
						// Encrypted keys store Globals.Encrypt output. GetSetting must be called
						// with encrypted true for the same key to get the value back.
						document["PelneRio"][key].InnerText = Globals.Encrypt(value);
					}
					else
					{
						document["PelneRio"][key].InnerText = value;
					}
					
					// Save xml
					document.Save(Path.Combine(Globals.InstallDir, "TradeBullet.xml"));
				}
				catch (XmlException e)
				{
					// Parse errors are only traced. The calling setter still updates its field, so
					// memory and file can differ until a later save succeeds.
					Trace.WriteLine("Cannot save " + key + " to " + Globals.InstallDir + @"\TradeBullet.xml: " + e.Message);
				}
			}

			/// <summary>
			/// Reads one key fresh from the file on every call. It returns Default(key) when the
			/// element is absent or the file fails to parse. An element that exists but is empty
			/// returns an empty string, not the default.
			/// </summary>
			public string GetSetting(string key, bool encrypted)
			{
				try
				{
					// Open stream
					XmlDocument document = new XmlDocument();
					XmlTextReader reader = new XmlTextReader(Path.Combine(Globals.InstallDir, "TradeBullet.xml"));
					reader.XmlResolver = null;
					try
					{
						document.Load(reader);
					}
					finally
					{
						reader.Close();
					}

					// If key doesn't exist in xml file, return default value
					if (document["PelneRio"][key] == null)
					{
						// The trace fires only when mLogLevel is above 2, for example 3. With the
						// default level of 2, missing keys fall back silently. Default values are
						// returned without passing through Globals.Decrypt, so the fallbacks for
						// encrypted keys are plain text, and all four are empty.
						if (mLogLevel > 2)
							Trace.WriteLine("The key " + key + " does not exist in " + Globals.InstallDir + @"\TradeBullet.xml.  Using Default value.");
						
						// Return default value
						return Default(key);
					}

					// Decrypt if encrypted
					return (encrypted ? Globals.Decrypt(document["PelneRio"][key].InnerText) : document["PelneRio"][key].InnerText);
				}
				catch (XmlException e)
				{
					// Malformed XML makes every read return its default. Every later SaveSetting
					// fails to load in the same way, so the file stays as it is until it is
					// repaired.
					Trace.WriteLine("Cannot read " + key + " from " + Globals.InstallDir + @"\TradeBullet.xml: " + e.Message);
		
					// Return default value
					return Default(key);
				}
			}

			/// <summary>
			/// Maps each key to its fallback text, in the same string form the constructor
			/// converts: bools are "True" or "False", numbers are digits, and times use HH:mm or
			/// yyyy-MM-dd. Each key the constructor reads has a case here.
			/// </summary>
			private string Default(string key)
			{
				switch (key)
				{
					// "1" is cast to TradeStationOrderOption, selecting whichever member has
					// underlying value 1.
					case "TradeStation8OrderOption"	:	return "1";
					case "AutoLogin"				:	return bool.FalseString;
					case "AutoTrade"				:	return bool.TrueString;
					case "IgnoreDuplicateOrders"	:	return bool.FalseString;
					case "ProcessFilesAtStartup"	:	return bool.TrueString;
					case "SmtpEnabled"				:	return bool.FalseString;
					case "PopEnabled"				:	return bool.FalseString;
					case "SendOrderReports"			:	return bool.FalseString;
					case "SendInvalidOrderReports"	:	return bool.FalseString;
					case "SendExecutionReports"		:	return bool.FalseString;
					case "SendErrorReports"			:	return bool.FalseString;
					case "SendConnectionReports"	:	return bool.FalseString;
					case "OrderConfirmations"		:	return bool.FalseString;
					case "OrderConfirmationsDialog"	:	return bool.TrueString;
					case "OrderConfirmationsEmail"	:	return bool.FalseString;
					case "IgnoreOldOrders"			:	return bool.TrueString;
					case "SmtpServerRequiresAuthorization":	return bool.FalseString;
					case "SmtpUsePopSettings"		:	return bool.TrueString;
					case "SmtpUseCustomLogon"		:	return bool.FalseString;
					case "AcceptEmailOrders"		:	return bool.TrueString;
					case "AcceptTextFileOrders"		:	return bool.TrueString;
					case "CreateSimAccount"			:	return bool.TrueString;
					case "EodMaintenance"			:	return bool.FalseString;
					case "AutoLogOff"				:	return bool.FalseString;
					case "AutoLogBack"				:	return bool.FalseString;
					case "EodClosePositions"		:	return bool.FalseString;
					case "EodCancelOrders"			:	return bool.FalseString;
					case "SoundsEnabled"			:	return bool.TrueString;
					case "Collective2Enabled"		:	return bool.FalseString;
					case "TradeStation8"			:	return bool.FalseString;
					case "TradeStation2000"			:	return bool.FalseString;
					// Empty strings are the fallbacks for accounts, logins, addresses and
					// passwords, so a missing key and a stored empty value look the same to
					// callers.
					case "TradeStationAccount"		:	return string.Empty;
					case "TradeStationQtyMult"		:	return "1";
					case "FileWatcherPath"			:	return @"C:\PelneRio";
					case "OrderPassword"			:	return string.Empty;
					case "PopInterval"				:	return "4";
					case "SmtpFrom"					:	return string.Empty;
					case "SmtpTo"					:	return string.Empty;
					case "PopServer"				:	return string.Empty;
					case "PopLogin"					:	return string.Empty;
					case "PopPassword"				:	return string.Empty;
					case "SmtpServer"				:	return string.Empty;
					case "SmtpLogin"				:	return string.Empty;
					case "SmtpPassword"				:	return string.Empty;
					case "RegistrationEmail"		:	return string.Empty;
					case "RegistrationFirstName"	:	return string.Empty;
					case "RegistrationLastName"		:	return string.Empty;
					case "RegistrationKey"			:	return string.Empty;
					// Stored as the enum's text, matching what the RegistrationStatus setter
					// writes.
					case "RegistrationStatus"		:	return LicenseStatus.Unknown.ToString(CultureInfo.InvariantCulture);
					case "EodAccount"				:	return string.Empty;
					case "Collective2Login"			:	return string.Empty;
					case "Collective2Password"		:	return string.Empty;
					case "Collective2Account"		:	return string.Empty;
					case "SoundNewOrder"			:	return @"NewOrder.wav";
					case "SoundExecution"			:	return @"Execution.wav";
					case "SoundCancelled"			:	return @"Cancelled.wav";
					case "SoundInvalid"				:	return @"Rejected.wav";
					case "SoundConnected"			:	return @"Connected.wav";
					case "SoundDisconnected"		:	return @"Disconnected.wav";
					case "SoundError"				:	return @"Error.wav";
					case "PopServerPort"			:	return "110";
					case "PopTimeout"				:	return "30";
					case "SmtpServerPort"			:	return "25";
					case "SmtpTimeout"				:	return "30";
					case "SmtpInterval"				:	return "2";
					case "IgnoreInterval"			:	return "5";
					case "LogLevel"					:	return "2";
					case "SimAccounts"				:	return "1";
					// LoginBroker and LoginMode fall back to the Name of the entries keyed by
					// ProviderTypeId.None and ModeTypeId.Sim in the TradeMagic.Cbi lookup tables.
					case "LoginBroker"				:	return ProviderType.All[ProviderTypeId.None].Name;
					case "LoginMode"				:	return ModeType.All[ModeTypeId.Sim].Name;
					// DateTime.Today is midnight, so this yields "00:00", and LogOffTime and
					// EodTime default to the start of the loading day.
					case "LogOffTime"				:	return DateTime.Today.ToString("HH:mm", CultureInfo.InvariantCulture);
					case "EodTime"					:	return DateTime.Today.ToString("HH:mm", CultureInfo.InvariantCulture);
					// Today's date makes a missing RegistrationExpiry equal to the day of loading.
					case "RegistrationExpiry"		:	return DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
					default:
						// An unknown key gets "0". Convert.ToInt32 reads that as 0, but
						// Convert.ToBoolean or ParseExact would throw FormatException on it.
						Trace.WriteLine("Unknown Option requested");
						return "0";
				}
			}

		#endregion

	}
}
