/*
 * Connects to the Collective2 signal service over HTTP, polls it for trade signals and turns them
 * into orders on a configured account. Login sends a request whose reply is parsed in
 * loginCallBack and handleMessage; that reply fills the session id, the redirect address and the
 * poll interval. Only after all of these arrive is loggedIn set to true and the poll timer
 * started, and a failed login arms a five-second retry timer instead. Each poll tick asks the
 * redirect address for the latest signals. handleMessage hands the parts of each reply to the
 * error, cancel, signal, browser and OCA handlers, which act on orders and send fire-and-forget
 * confirmations using the shared session fields.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Globalization;
using System.Management;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Timers;
using System.Xml;
using TradeMagic.Cbi;

namespace PelneRio
{
	/// <summary>
	/// Timer ticks and web-response callbacks run on thread-pool threads, and all of them read and
	/// write the fields below.
	/// </summary>
	public class Collective2
	{
		#region Member Fields
		private const string node = "collective2";
		/// <summary>
		/// Used for account and order lookup, symbol resolution and the broker connection status
		/// check in handleSignal.
		/// </summary>
		private Connection connection = null;
		/// <summary>
		/// Most status and error notifications are posted through this invoker with a shared
		/// Globals delegate. The exceptions are the LoginStatus event and the two Globals.Send
		/// calls in timer_Elapsed.
		/// </summary>
		private SynchronizeInvoke invoker = null;
		/// <summary>
		/// Machine name, read once at construction and sent as the h parameter on every request.
		/// </summary>
		private string host = Dns.GetHostName();
		private DateTime serverTime;
		/// <summary>
		/// timeDiff is the Hours component of local time minus the server time from humantime. It
		/// is added to each signal's posted time.
		/// </summary>
		private int timeDiff;
		private string firstName = String.Empty;
		private string lastName = String.Empty;
		/// <summary>
		/// sessionId and the two redirect fields come from the login reply. Every command after
		/// login goes to the redirect address with this session, and Logoff does not clear them.
		/// </summary>
		private string sessionId = String.Empty;
		private string redirectIP = String.Empty;
		/// <summary>
		/// Last error code seen. A later url element in handleError is interpreted against it, even
		/// when the code arrived in an earlier reply.
		/// </summary>
		private string error = String.Empty;
		/// <summary>
		/// Last status text from any reply. loginCallBack treats only "OK" as success.
		/// </summary>
		private string status = String.Empty;
		private string redirectPort = String.Empty;
		private bool loggedIn = false;
		/// <summary>
		/// Poll period in milliseconds. It is replaced by the server's pollinterval only when that
		/// value is at least 300.
		/// </summary>
		private int pollInterval = 3000;
		/// <summary>
		/// Retry timer armed after a failed login. Its handler stops it first, so each arming gives
		/// exactly one retry about 5 s later.
		/// </summary>
		private Timer loginTimer = new Timer(5000);
		/// <summary>
		/// Poll timer. It repeats every pollInterval ms until stopped.
		/// </summary>
		private Timer timer = new Timer(3000);
		/// <summary>
		/// These flags limit the browser launch for the no-subscriptions and agreement errors to
		/// once per login cycle; Logoff clears them.
		/// </summary>
		private bool noSubRunOnce = false;
		private bool agreeRunOnce = false;
		#endregion
        
		#region Constructors
		/// <summary>
		/// Only the timer handlers are wired here and neither timer is started, so nothing happens
		/// until Login is called.
		/// </summary>
		public Collective2 (Connection connection, SynchronizeInvoke invoker)
		{
			this.connection = connection;
			this.invoker = invoker;
			timer.Elapsed += new ElapsedEventHandler(timer_Elapsed);
			loginTimer.Elapsed += new ElapsedEventHandler(loginTimer_Elapsed);
		}
		#endregion
		
		#region Login/Logoff
        /// <summary>
        /// Starts an asynchronous login and returns at once; the outcome is decided in
        /// loginCallBack. It does nothing while already logged in or while the service is disabled
        /// in settings.
        /// </summary>
        public void Login()
        {
        	if (loggedIn || !Globals.Settings.Collective2Enabled)
        		return;
        	
    		// Polling is paused while a login is in flight, and loginCallBack restarts it on
    		// success. After either early return below, the poll timer stays stopped and no retry
    		// is armed, so another Login call is needed.
    		timer.Stop();
    		
        	if (Globals.Settings.Collective2Login.Length == 0 || Globals.Settings.Collective2Password.Length == 0)
        	{
				object[] parms = new object[] {
							new ConnectionEventArgs(this, "Collective2 login error: Please enter your login and password")};
				invoker.AsyncInvoke(Globals.connectionDelegate, parms);
				return;
        	}
			
			if (Globals.Settings.Collective2Account.Length == 0)
			{
				object[] parms = new object[] {
							new ConnectionEventArgs(this, "Collective2 login error: Please select an account")};
				invoker.AsyncInvoke(Globals.connectionDelegate, parms);
				return;
			}
        	
            // Login and password are escaped. The reply is expected to carry the session and
            // redirect address used by every later command.
            String endPointUrl = "http://www.collective2.com:7777?" +
						"cmd=" + "login" +
						"&e=" + Uri.EscapeDataString(Globals.Settings.Collective2Login) +
						"&p=" + Uri.EscapeDataString(Globals.Settings.Collective2Password) +
						"&h=" + host +
						"&client=" + "pelnerio" +
						"&protoversion=" + "1";
                      
            try
            {	
               	object[] parms = new object[] {
							new ConnectionEventArgs(this, "Connecting to Collective2")};
				invoker.AsyncInvoke(Globals.connectionDelegate, parms);

             	WebRequest request = WebRequest.Create(new Uri(endPointUrl));
                request.Timeout = 3000;
                // The request travels as the async state so loginCallBack can end it; the callback
                // runs on a thread-pool thread.
                request.BeginGetResponse(new AsyncCallback(loginCallBack), request);
            }
            catch (Exception ex)
            {
               	object[] parms = new object[] {
							new ConnectionEventArgs(this, "Collective2 Login request Error: " + ex.Message)};
				invoker.AsyncInvoke(Globals.connectionDelegate, parms);
            }
        }
        
        /// <summary>
        /// Sends a fire-and-forget logoff to the redirect address, then tears down local state
        /// whether or not the request could be created or sent.
        /// </summary>
        public void Logoff()
        {
		    String endPoint = "http://" + this.redirectIP + ":" + this.redirectPort;
		    String endPointUrl = endPoint +
						"?cmd=" + "logoff" +
						"&session=" + sessionId +
						"&h=" + host;

			try
			{
             	WebRequest request = WebRequest.Create(new Uri(endPointUrl));
                request.Timeout = 1000;
                request.BeginGetResponse(new AsyncCallback(closeCallBack), request);
            }
            catch (Exception ex)
            {
             	object[] parms = new object[] {
							new ErrorEventArgs(this, ErrorCode.Connection, "Collective2 log off Error: " + ex.Message,null)};
				invoker.AsyncInvoke(Globals.errorDelegate, parms);
            }
            
            // This teardown runs even after the catch above: Disconnected is reported, polling
            // stops and loggedIn is cleared.
            object[] parms2 = new object[] {
							new ConnectionEventArgs(this, "Disconnected from Collective2")};
			invoker.AsyncInvoke(Globals.connectionDelegate, parms2);

            timer.Stop();
            
            loggedIn = false;
            
            // LoginStatus is raised directly on the calling thread, unlike the notifications that
            // go through the invoker.
            if (this.LoginStatus != null)
				this.LoginStatus(this, new LoginEventArgs(this,false));
            
					
			// Clearing these lets the next login cycle open the agreement or subscription page
			// again.
			this.noSubRunOnce = false;
			this.agreeRunOnce =  false;
        }
        
		public bool LoggedIn
		{
			get { return loggedIn; }
		}
        #endregion
        
        #region Events
        /// <summary>
        /// Raised with true after a successful login, and with false on a failed login and on every
        /// Logoff.
        /// </summary>
        public event LoginEventHandler LoginStatus;
                
		/// <summary>
		/// Completes the login request, parses the XML reply and chooses between logged in and
		/// retry. handleMessage fills status, sessionId and the redirect fields as side effects, so
		/// the checks below read those fields rather than the document.
		/// </summary>
		private void loginCallBack(IAsyncResult asynchronousResult)
		{
			// loggedIn stays false on every path except the full-success branch below.
			loggedIn = false;
			XmlDocument doc = null;
			try
			{
				WebRequest req = (WebRequest)asynchronousResult.AsyncState;
				String responseString;
				using (HttpWebResponse response = (HttpWebResponse)req.EndGetResponse(asynchronousResult))
					responseString = new System.IO.StreamReader(response.GetResponseStream(), Encoding.ASCII).ReadToEnd();

				doc = new XmlDocument();
				XmlTextReader reader = new XmlTextReader (new System.IO.StringReader(responseString));
				// A null XmlResolver keeps the reader from fetching external DTDs or entities.
				reader.XmlResolver = null;
				doc.Load(reader);
				reader.Close();
			}
            catch (Exception ex)
            {
               	object[] parms = new object[] {
							new ConnectionEventArgs(this, "Collective2 login response error: " + ex.Message)};
				invoker.AsyncInvoke(Globals.connectionDelegate, parms);
				// Setting status to error forces the retry branch below. Because status is a
				// field, it would otherwise still hold the value from a previous reply.
				status = "error";
            }
			
			if (doc != null)
			{
				if (Globals.Settings.LogLevel > 4)
                    Trace.WriteLine("Got Collective2 login message: " + doc.OuterXml);
                
                // An HTTP-level success can still carry an error element. handleMessage handles it
                // and may set status, change the redirect fields or disable the service.
                handleMessage(doc);
			}

			if (status == "OK")
			{ 
				// All three fields must be non-empty. For example, status OK with an empty
				// redirectport still takes the failure branch.
				if (this.sessionId.Length > 0 && this.redirectIP.Length > 0 && this.redirectPort.Length > 0 )
				{
               		object[] parms = new object[] {
									new ConnectionEventArgs(this, "Connected to Collective2")};
					invoker.AsyncInvoke(Globals.connectionDelegate, parms);
                   	
                   	if (Globals.Settings.LogLevel > 2)
                   		Trace.WriteLine("Collective2 polling interval set to " + this.pollInterval.ToString(CultureInfo.CurrentCulture));
                   		
                   	loggedIn = true;
                   	
		            if (this.LoginStatus != null)
						this.LoginStatus(this, new LoginEventArgs(this,true));
                   	
                   	// Polling starts at pollInterval, which handleMessage may already have changed
                   	// from the 3000 ms default.
                   	timer.Start();
				}
				else
				{
               		object[] parms = new object[] {
									new ConnectionEventArgs(this, "Collective2 login failed: SessionId=" + sessionId + ", RedirectIP=" + redirectIP + ", RedirectPort=" + redirectPort)};
					invoker.AsyncInvoke(Globals.connectionDelegate, parms);
					if (this.LoginStatus != null)
						this.LoginStatus(this, new LoginEventArgs(this,false));
					// Logoff also reports Disconnected and raises LoginStatus false a second time
					// before the 5 s retry is armed.
					Logoff();
					loginTimer.Start();
				}
			}
			else
				loginTimer.Start();
		}
        
        /// <summary>
        /// Completes a poll request and passes the reply to handleMessage. A failed or timed-out
        /// poll is reported and dropped without touching loggedIn, and the next tick simply polls
        /// again.
        /// </summary>
        private void latestSigsCallBack(IAsyncResult result)
        {
			XmlDocument doc = null;

			try
			{
				WebRequest req = (WebRequest)result.AsyncState;
				String responseString;
				using (HttpWebResponse response = (HttpWebResponse)req.EndGetResponse(result))
					responseString = new System.IO.StreamReader(response.GetResponseStream(), Encoding.ASCII).ReadToEnd();

				doc = new XmlDocument();
				XmlTextReader reader = new XmlTextReader (new System.IO.StringReader(responseString));
				reader.XmlResolver = null;
				doc.Load(reader);
				reader.Close();
			}
            catch (Exception ex)
            {
              	object[] parms = new object[] {
							new ErrorEventArgs(this, ErrorCode.Connection, "Collective2 latestsigs response error: " + ex.Message,null)};
				invoker.AsyncInvoke(Globals.errorDelegate, parms);
				return;
            }
			
			if (doc != null)
			{
				if (Globals.Settings.LogLevel > 4)
                    Trace.WriteLine("Got Collective2 latestsigs: " + doc.OuterXml);

				handleMessage(doc);
			}
        }

		/// <summary>
		/// Shared by the logoff and the four confirmation requests; the reply body is ignored.
		/// </summary>
		private void closeCallBack(IAsyncResult result)
		{
			// end the request so that its connection is free for the next one
			try
			{
				((WebRequest)result.AsyncState).EndGetResponse(result).Close();
			}
			catch (WebException)
			{
			}
		}
        #endregion
        
        #region Timer Elapsed
        /// <summary>
        /// Poll tick, run every pollInterval ms on a thread-pool thread.
        /// </summary>
        private void timer_Elapsed(object sender, ElapsedEventArgs e)
		{
			// When the service is disabled in settings, which handleError also does after a
			// rejected login, polling stops here. Login refuses while the service is disabled, so
			// nothing restarts it.
			if (!Globals.Settings.Collective2Enabled)
			{
				if (loggedIn)
					Globals.SendConnectionEvent(new ConnectionEventArgs(this, "Disconnecting from Collective2"));
					
				timer.Stop();
				loggedIn = false;
				
				return;
			}
			
			// A tick while logged out becomes a login attempt, and Login stops this timer until
			// that attempt succeeds.
			if (!loggedIn)
			{
				Login();
				return;
			}

           	String endPoint = "http://" + this.redirectIP + ":" + this.redirectPort;
            String endPointUrl = endPoint +
						"?cmd=" + "latestsigs"+
						"&session=" + sessionId +
						"&h=" + host;
            
            if (Globals.Settings.LogLevel > 2)
            	Trace.WriteLine("Polling the Collective2 service");
            
			try
			{
				WebRequest request = WebRequest.Create(endPointUrl);
				// The timeout is 100 ms less than the poll period. For example, 3000 gives 2900
				// ms, which ends before the next tick fires.
				request.Timeout = (this.pollInterval-100);
                request.BeginGetResponse(new AsyncCallback(latestSigsCallBack), request);
            }
            catch (Exception ex)
            {
				Globals.SendErrorEvent(new ErrorEventArgs(this, ErrorCode.Connection, "Collective2 Polling request Error: " + ex.Message,null));
            }
        }

		/// <summary>
		/// One-shot retry: the handler stops itself before calling Login, so a failed attempt
		/// relies on loginCallBack to re-arm it.
		/// </summary>
		private void loginTimer_Elapsed(object sender, ElapsedEventArgs e)
		{
			loginTimer.Stop();
			Login();
		}
        #endregion
        
		#region Confirm/Cancel Orders
		/// <summary>
		/// Acknowledges a received signal to the server. The reply is discarded by closeCallBack,
		/// and only a failure to create or start the request is reported.
		/// </summary>
		private void confirmSignal(string signalId)
		{
		    String endPoint = "http://" + this.redirectIP + ":" + this.redirectPort;
		    String endPointUrl = endPoint +
						"?cmd=" + "confirmsig" +
						"&sigid=" + signalId +
						"&session=" + sessionId +
						"&h=" + host;

			try
			{
				if (Globals.Settings.LogLevel > 3)
                    Trace.WriteLine("Confirming Collective2 Signal #" + signalId);
                
             	WebRequest request = WebRequest.Create(endPointUrl);
                request.Timeout = 3000;
                request.BeginGetResponse(new AsyncCallback(closeCallBack), request);
            }
            catch (Exception ex)
            {
              	object[] parms = new object[] {
							new ErrorEventArgs(this, ErrorCode.Order, "Collective2 Signal Confirmation Error: " + ex.Message,null)};
				invoker.AsyncInvoke(Globals.errorDelegate, parms);
            }
		}

		/// <summary>
		/// Acknowledges a signal cancellation that handleCancel has processed, using the same
		/// fire-and-forget pattern as confirmSignal.
		/// </summary>
		private void confirmCancel(string signalId)
		{
		    String endPoint = "http://" + this.redirectIP + ":" + this.redirectPort;
		    String endPointUrl = endPoint +
						"?cmd=" + "cancelconfirm" +
						"&sigid=" + signalId +
						"&session=" + sessionId +
						"&h=" + host;
						
			try
			{
				if (Globals.Settings.LogLevel > 3)
                    Trace.WriteLine("Confirming Collective2 cancellation of signal #" + signalId);
                
             	WebRequest request = WebRequest.Create(endPointUrl);
                request.Timeout = 3000;
                request.BeginGetResponse(new AsyncCallback(closeCallBack), request);
            }
            catch (Exception ex)
            {
              	object[] parms = new object[] {
							new ErrorEventArgs(this, ErrorCode.Order, "Collective2 signal cancellation error: " + ex.Message,null)};
				invoker.AsyncInvoke(Globals.errorDelegate, parms);
            }
		}
		
		/// <summary>
		/// Acknowledges a modified OCA group that handleOCA has processed; the call is
		/// fire-and-forget.
		/// </summary>
		private void confirmModifyOCA(string ocaGroup)
		{
		    String endPoint = "http://" + this.redirectIP + ":" + this.redirectPort;
		    String endPointUrl = endPoint +
						"?cmd=" +  "confirmocamod" +
						"&ocagroupid=" + ocaGroup +
						"&session=" + sessionId +
						"&h=" + host;
						
			try
			{
				if (Globals.Settings.LogLevel > 3)
                    Trace.WriteLine("Confirming Collective2 OCA group modification #" + ocaGroup);
                
             	WebRequest request = WebRequest.Create(endPointUrl);
                request.Timeout = 3000;
                request.BeginGetResponse(new AsyncCallback(closeCallBack), request);
            }
            catch (Exception ex)
            {
              	object[] parms = new object[] {
							new ErrorEventArgs(this, ErrorCode.Order, "Collective2 OCA group modification #" + ocaGroup + " error: " + ex.Message,null)};
				invoker.AsyncInvoke(Globals.errorDelegate, parms);
            }
		}
		
		/// <summary>
		/// Acknowledges a cancelled OCA group that handleOCA has processed; the call is
		/// fire-and-forget.
		/// </summary>
		private void confirmCancelOCA(string ocaGroup)
		{	
		    String endPoint = "http://" + this.redirectIP + ":" + this.redirectPort;
		    String endPointUrl = endPoint +
						"?cmd=" +  "confirmocacancel" +
						"&ocagroupid=" + ocaGroup +
						"&session=" + sessionId +
						"&h=" + host;
					
			try
			{
				if (Globals.Settings.LogLevel > 3)
                    Trace.WriteLine("Confirming Collective2 OCA group cancellation #" + ocaGroup);
                
             	WebRequest request = WebRequest.Create(endPointUrl);
                request.Timeout = 3000;
                request.BeginGetResponse(new AsyncCallback(closeCallBack), request);
            }
            catch (Exception ex)
            {
              	object[] parms = new object[] {
							new ErrorEventArgs(this, ErrorCode.Order, "Collective2 OCA group cancellation #" + ocaGroup + " error: " + ex.Message,null)};
				invoker.AsyncInvoke(Globals.errorDelegate, parms);
            }
		}
		
		#endregion

		#region XML Handling
		
		/// <summary>
		/// Processes the children of an error element in document order. A code child stores its
		/// text in error, and a later url child is read against that stored code. A code must
		/// therefore come before url for NEEDAGMT or NOSUBSCRIPTIONS to be recognised.
		/// </summary>
		private void handleError(XmlNode data)
		{
			try
			{
				foreach(XmlNode node in data.ChildNodes)
				{
	                switch(node.LocalName)
	                {
	                	case "code":
	                		error = node.InnerText;
	                		// These two codes turn the service off in settings. After that, both
	                		// the retry timer's Login call and the next poll tick stop instead of
	                		// repeating a rejected login.
	                		if (error == "INCORRECTEMAILPW")
	                		{
	                			object[] parms = new object[] {
										new ConnectionEventArgs(this, "Collective2 login failed: Incorrect user name or password")};
								invoker.AsyncInvoke(Globals.connectionDelegate, parms);
								loggedIn = false;
								Globals.Settings.Collective2Enabled = false;
	                		}
	                		else if (error == "MISSINGORINCORRECTPARAMS")
	                		{
	                			object[] parms = new object[] {
										new ConnectionEventArgs(this, "Collective2 login failed: Incorrect login parameters, please contact PelneRio support")};
								invoker.AsyncInvoke(Globals.connectionDelegate, parms);
								loggedIn = false;
								Globals.Settings.Collective2Enabled = false;
	                		}
	                		else if (error == "SESSION TIMED OUT")
	                		{
	                   			object[] parms = new object[] {
										new ConnectionEventArgs(this, "Collective2 session expired")};
								invoker.AsyncInvoke(Globals.connectionDelegate, parms);
								loggedIn = false;
	                   			timer.Stop();
	                   			Login();
	                		}
			                break;
			            case "url":
			            	if (node.InnerText.Length > 0 && error == "NEEDAGMT")
			            	{
			            		string text = "Collective2 login refused: need agreement";

								object[] parms = new object[] {
										new ConnectionEventArgs(this, text)};
								invoker.AsyncInvoke(Globals.connectionDelegate, parms);
			            		// The page is opened at most once per login cycle, while the
			            		// connection message above is sent every time. The flag is set
			            		// even when the browser could not be opened.
			            		if (!agreeRunOnce)
			            			if (!Globals.OpenBrowser(new Uri(node.InnerText)))
									{
			            				// MessageBox.Show blocks this callback or timer thread
			            				// until the user closes the box.
			            				System.Windows.Forms.MessageBox.Show("Could not open the browser.  Please visit " + node.InnerText,text);
									}

			            		agreeRunOnce = true;
			            	}
			            	else if (node.InnerText.Length > 0 && error == "NOSUBSCRIPTIONS")
			            	{
			            		string text = "Collective2 message: no signal subscriptions";
			            		
								object[] parms = new object[] {
										new ConnectionEventArgs(this, text)};
								invoker.AsyncInvoke(Globals.connectionDelegate, parms);
								if (!noSubRunOnce)
			            			if (!Globals.OpenBrowser(new Uri(node.InnerText)))
			            				System.Windows.Forms.MessageBox.Show("Could not open the browser.  Please visit " + node.InnerText,text);
			            		
			            		noSubRunOnce = true;
			            	}
			                break;
			        }
				}
			}
			catch (Exception ex)
			{
				object[] parms = new object[] {
							new ErrorEventArgs(this, ErrorCode.Order, "Collective2 handleError error: " + ex.Message,null)};
				invoker.AsyncInvoke(Globals.errorDelegate, parms);
			}
		}
		
		/// <summary>
		/// Cancels the orders for each signal id listed under the cancel element and returns the
		/// ids seen, which handleSignal uses to skip placing those signals. Each non-empty id is
		/// confirmed to the server even when no matching account or order exists. On an exception,
		/// the ids gathered so far are still returned.
		/// </summary>
		private ArrayList handleCancel(XmlNode data)
		{
			ArrayList cancelledList = new ArrayList();
			try
			{
				foreach(XmlNode node in data.ChildNodes)
				{
					// The account is looked up by its configured name for each child. Orders are
					// matched by token, which handleSignal sets to the signal id.
					Account acct = connection.Accounts.FindByName(Globals.Settings.Collective2Account);

					if (node.InnerText.Length > 0)
					{
						cancelledList.Add(node.InnerText);
						
						if (acct != null)
						{
							Order ord = acct.Orders.FindByToken(node.InnerText);
							
							if (ord != null)
							{
								if (Globals.Settings.LogLevel > 1)
									Trace.WriteLine("Cancelling Collective2 Signal #" + node.InnerText + " Order:" + ord.ToString());
								
								ord.Cancel();
							}
						}
						this.confirmCancel(node.InnerText);
					}
			    }
			}
			catch (Exception ex)
			{
				object[] parms = new object[] {
							new ErrorEventArgs(this, ErrorCode.Order, "Collective2 handleCancel error: " + ex.Message,null)};
				invoker.AsyncInvoke(Globals.errorDelegate, parms);
			}
			return cancelledList;
		}

		/// <summary>
		/// Dispatches a reply whose root element is collective2. Children of data are handled in
		/// document order, so a cancelsiglist must come before the signalpacket entries it should
		/// suppress. Until a cancelsiglist is seen, cancelledList is null and every signal is
		/// placed.
		/// </summary>
		private void handleMessage(XmlDocument doc)
		{
			try
			{
				// A reply with no such root, or an empty one, is reported as an error and leaves
				// status unchanged for loginCallBack.
				if (doc["collective2"] != null && doc["collective2"].HasChildNodes)
				{
					foreach(XmlNode node in doc["collective2"].ChildNodes)
					{
						if (node.LocalName.Equals("status"))
							status = node.InnerText;
						else if(node.LocalName.Equals("error"))
							this.handleError(node);
						else if(node.LocalName.Equals("data"))
						{
							ArrayList cancelledList = null;
							
						    foreach(XmlNode subNode in node.ChildNodes)
						    {
						        switch (subNode.LocalName)
						        {
						            case "session":
						            		sessionId = subNode.InnerText;
						            break;
						            
						            case "first":
						            		firstName = subNode.InnerText;
						            break;
						            
						            case "last":
						            		lastName = subNode.InnerText;
						            break;
						            
						            case "redirectip":
						            		redirectIP = subNode.InnerText;
						            break;
						            
						            case "redirectport":
						            		redirectPort = subNode.InnerText;
						            break;
						            
						            case "pollinterval":
						            		// Convert.ToInt32 throws on non-numeric text. The
						            		// outer catch then reports the exception, and the rest
						            		// of the message, including any later signals, is
						            		// skipped.
						            		int interval = Convert.ToInt32(subNode.InnerText, CultureInfo.InvariantCulture);
						            		// Values under 300 ms are ignored. For example, 250
						            		// keeps the current interval and 5000 replaces it.
						            		if (interval > 299)
						            			this.pollInterval = interval;
						            break;
						            
						            case "humantime":
						            		serverTime = DateTime.Parse(subNode.InnerText, CultureInfo.InvariantCulture);
						            		// Only the Hours component is kept. For example, a
						            		// local clock 5 h 40 min ahead of the server gives 5,
						            		// and the minutes are dropped.
						            		timeDiff = DateTime.Now.Subtract(serverTime).Hours;
						            break;
						            
						            case "browser":
						            		this.handleBrowser(subNode);
						            break;
						            
						            case "cancelsiglist":
						            		// This list is seen only by signalpacket siblings that
						            		// follow it inside the same data element.
						            		cancelledList = this.handleCancel(subNode);
						            break;
						            
						            case "signalpacket":
						            		this.handleSignal(subNode,cancelledList);
						            break;
						            
						            case "ocachanges":
						            		this.handleOCA(subNode);
						            break;
						        }
						    }
						}
					}
					// Applied once after the whole message, so a new interval reaches the running
					// poll timer without a new login.
					if (timer.Interval != this.pollInterval)
					{
						if (Globals.Settings.LogLevel > 3)
							Trace.WriteLine("Changing Collective2 polling interval to " + this.pollInterval.ToString(CultureInfo.CurrentCulture));
						
						timer.Interval = this.pollInterval;
					}
				}
				else
				{
					object[] parms = new object[] {
								new ErrorEventArgs(this, ErrorCode.Connection, "Collective2 error: Check the LogLevel 5 for a detailed message", null)};
					invoker.AsyncInvoke(Globals.errorDelegate, parms);	
				}
			}
			catch (Exception ex)
			{
				object[] parms = new object[] {
							new ErrorEventArgs(this, ErrorCode.Order, "Collective2 order parsing Error: " + ex.Message,null)};
				invoker.AsyncInvoke(Globals.errorDelegate, parms);
			}
		}
		
		/// <summary>
		/// Turns one signalpacket into an order. Fields are collected from the child elements:
		/// unknown ones are ignored, and absent ones stay empty or at MaxDate. The signal is then
		/// confirmed, its contract resolved, and a comma-separated Place line built for
		/// OrderParser. The resulting order is either queued or validated and passed on as pending.
		/// </summary>
		private void handleSignal(XmlNode data, ArrayList cancelledList)
		{
			// The default exchange is used unless an exchange child maps to a specific one below.
			Exchange exchange=Exchange.All[ExchangeId.DefaultExchange];
			string duration = String.Empty;
			string symbol = String.Empty;
			string action = String.Empty;
			string assetType = String.Empty;
			string ordType = String.Empty;
			string limit = String.Empty;
			string stop = String.Empty;
			string underlying = String.Empty;
			string right = String.Empty;
			string qty = String.Empty;
			string strike = String.Empty;
			string localId = String.Empty;
			string id = String.Empty;
			DateTime time = TradeMagic.Cbi.Globals.MaxDate;
			DateTime expiry = TradeMagic.Cbi.Globals.MaxDate;
			string ocaGroup = String.Empty;
			string commentary = String.Empty;
			
			try
			{
			    foreach(XmlNode subnode in data.ChildNodes)
			    {
			    	switch (subnode.LocalName)
			    	{
			            case "systemname":
			            		localId = subnode.InnerText;
			            break;
			            
			            case "systemidnum":
			            		string subsystemId = subnode.InnerText;
			            break;
			            
			            case "signalid":
			            		id = subnode.InnerText;
			            break;
			            
			            case "postedhumantime":
			            		// The posted time is shifted by timeDiff hours into local time.
			            		// For example, with timeDiff 2, a posted 10:00 becomes 12:00.
			            		time = DateTime.Parse(subnode.InnerText,CultureInfo.InvariantCulture).AddHours(timeDiff);
			            break;
			            
			            case "action":
			            		// An unrecognised action code leaves action empty, and the Place
			            		// line carries it as an empty field.
			            		switch(subnode.InnerText)
			            		{
			            			case "BTO":
			            				action = ActionType.All[ActionTypeId.Buy].Name;
			            				break;
			            			case "SSHORT":
			            			case "STO":
			            				action = ActionType.All[ActionTypeId.SellShort].Name;
			            				break;
			            			case "BTC":
			            				action = ActionType.All[ActionTypeId.BuyToCover].Name;
			            				break;
			            			case "STC":
			            				action = ActionType.All[ActionTypeId.Sell].Name;
			            				break;
			            		}
			            break;
			            
			            case "scaledquant":
			            		qty = subnode.InnerText;
			            break;
			            
			            case "symbol":
			            		symbol = subnode.InnerText;
			            break;
			            
			            case "exchange":
			            		switch(subnode.InnerText)
			            		{
			            			case "CME":
			            				exchange = Exchange.All[ExchangeId.Globex];
			            				break;
			            			case "NYM":
			            				exchange = Exchange.All[ExchangeId.Nymex];
			            				break;
			            			// CMX maps to the same exchange as NYM.
			            			case "CMX":
			            				exchange = Exchange.All[ExchangeId.Nymex];
			            				break;
			            			case "NYB":
			            				exchange = Exchange.All[ExchangeId.ICECA];
			            				break;
			            			case "CBT":
			            				exchange = Exchange.All[ExchangeId.CBOT];
			            				break;
			            			case "LIFFE":
			            				exchange = Exchange.All[ExchangeId.LiffeUS];
			            				break;
			            			default:
			            				exchange = Exchange.All[ExchangeId.DefaultExchange];
			            				break;
			            		}
			            break;
			            
			            case "assettype":
			            		assetType = subnode.InnerText;
			            break;
			            
			            case "ordertype":
			            		ordType = subnode.InnerText;
			            break;
			            
			            case "limit":
			            		limit = subnode.InnerText;
			            break;
			            
			            case "stop":
			            		stop = subnode.InnerText;
			            break;
			            
			            case "tif":
			            		duration = subnode.InnerText;
			            break;
			            
			            case "underlying":
			            		// Every @ is removed from the underlying; for example, @ABC
			            		// becomes ABC.
			            		underlying = subnode.InnerText.Replace("@",String.Empty);
			            break;
			            
			            case "right":
			            		right = subnode.InnerText;
			            break;
			            
			            case "strike":
			            		strike = subnode.InnerText;
			            break;
			            
			            case "expir":
			            		if (subnode.InnerText.Length > 0)
			            			expiry = DateTime.ParseExact(subnode.InnerText,"yyyyMM",CultureInfo.InvariantCulture);
			            break;
			            
			            case "ocagroup":
			            		ocaGroup = subnode.InnerText;
			            break;
			            
			            case "commentary":
            					commentary = subnode.InnerText;
            			break;
	
			        }
			    }
			    // The signal is confirmed before the cancel check, so a signal cancelled in the
			    // same message is acknowledged but never placed.
			    this.confirmSignal(id);
				
				if (cancelledList != null && cancelledList.Contains(id))
					return;

				Symbol contract = null;
				// rt stays Unknown for stocks and futures; only the option branch sets it.
				RightId rt = RightId.Unknown;
				
				// Lookup failures are swallowed, contract stays null, and the raw symbol text is
				// used in the Place line instead.
				try
				{
					switch (assetType)
					{
						// Stocks resolve from symbol, while futures and forex both resolve from
						// underlying as future contracts.
						case "stock":
							contract = connection.GetSymbol(
														symbol,
														expiry,
														SymbolType.All[SymbolTypeId.Stock],
														exchange,
														0,
														rt,
														LookupPolicyId.BrokerFirst
														);
							break;
						case "future":
						case "forex":
							contract = connection.GetSymbol(
														underlying,
														expiry,
														SymbolType.All[SymbolTypeId.Future],
														exchange,
														0,
														rt,
														LookupPolicyId.BrokerFirst
														);
							break;
						case "option":
							// An option whose right is neither call nor put leaves contract null,
							// so the Place line falls back to symbol.
							if (right == "call")
								rt = RightId.Call;
							else if (right == "put")
								rt = RightId.Put;
							else
								break;
								
							contract = connection.GetSymbol(
														underlying,
														expiry,
														SymbolType.All[SymbolTypeId.Option],
														exchange,
														double.Parse(strike,CultureInfo.InvariantCulture),
														rt,
														LookupPolicyId.BrokerFirst
														);
							break;
					}
				}
				catch
				{
				}
	
				// The 13 fields, in order, are: Place, account, contract name, exchange, action,
				// quantity, order type, stop, limit, time in force, signal id, system name and OCA
				// group. Empty values produce adjacent commas; for example, an order with no stop
				// or limit has three commas between order type and time in force.
				StringBuilder builder = new StringBuilder(200);
				string delimiter = ",";

				builder.Append("Place");
				builder.Append(delimiter);
				builder.Append(Globals.Settings.Collective2Account);
				builder.Append(delimiter);
				if (contract == null)
					builder.Append(symbol);
				else
					builder.Append(contract.FullName);
				builder.Append(delimiter);
				builder.Append(exchange.Name);
				builder.Append(delimiter);
				builder.Append(action);
				builder.Append(delimiter);
				builder.Append(qty);
				builder.Append(delimiter);
				builder.Append(ordType);
				builder.Append(delimiter);
				builder.Append(stop);
				builder.Append(delimiter);
				builder.Append(limit);
				builder.Append(delimiter);
				builder.Append(duration);
				builder.Append(delimiter);
				builder.Append(id);
				builder.Append(delimiter);
				builder.Append(localId);
				builder.Append(delimiter);
				builder.Append(ocaGroup);

				OrderParser order = new OrderParser(builder.ToString());

				order.TimeStamp = time;
				// The token is the signal id, which handleCancel and handleOCA later use to find
				// this order.
				order.Token = id;
				order.Commentary = commentary;

				if (Globals.Settings.LogLevel > 1)
					Trace.WriteLine("Processing new Collective2 order: " + order.ToString());
				
				// Orders are queued instead of sent when auto-trading is off or the broker
				// connection is not Connected.
				if (!Globals.Settings.AutoTrade || connection.ConnectionStatusId != ConnectionStatusId.Connected)
				{
					Globals.OrdersQueued.Enqueue(order);
					object[] parms = new object[] {
								new OrderQueueEventArgs(this, QueueAction.Add, order)};
					invoker.AsyncInvoke(Globals.orderQueueDelegate, parms);
				}
				else
				{
					// A non-empty ErrorMessage rejects the order with an error event. Otherwise
					// the validator itself is passed on as the pending order.
					OrderValidator orderValidator = new OrderValidator(order, this.connection);
					if (orderValidator.ErrorMessage.Length > 0)
                	{
						object[] parms2 = new object[] {
								new ErrorEventArgs(this, ErrorCode.Order, orderValidator.ErrorMessage, order)};
                		invoker.AsyncInvoke(Globals.errorDelegate, parms2);
                	}
					else
					{
						object[] parms2 = new object[] {
									new PendingOrdersEventArgs(this, QueueAction.Add, orderValidator)};
		                invoker.AsyncInvoke(Globals.pendingOrdersDelegate, parms2);
					}
				}
			}
			catch(Exception ex)
			{
				object[] parms = new object[] {
							new ErrorEventArgs(this, ErrorCode.Order, "Collective2 handleSignal error: " + ex.Message,null)};
				invoker.AsyncInvoke(Globals.errorDelegate, parms);
			}
		}
		
		/// <summary>
		/// Opens the URL of a browser element when its type is REQUIRED. The url child must come
		/// before type, because type reads the url seen so far. Unlike the error-driven pages, this
		/// runs on every message that contains the element.
		/// </summary>
		private void handleBrowser(XmlNode data)
		{
			string url = string.Empty;
			try
			{
			    foreach(XmlNode subnode in data.ChildNodes)
			    {
					switch (subnode.LocalName)
					{
				        case "url":
				        		url = subnode.InnerText;
				        break;
				        
				        case "type":
				        		if (subnode.InnerText == "REQUIRED")
				        		{
				        			if (url.Length > 0)
				        			if (!Globals.OpenBrowser(new Uri(url)))
				        				System.Windows.Forms.MessageBox.Show("Could not open the browser.  Please visit " + url,"Collective2 message");
				        		}
				        break;
					}
			    }
			}
			catch (Exception ex)
			{
				object[] parms = new object[] {
							new ErrorEventArgs(this, ErrorCode.Order, "Collective2 handleOCA error: " + ex.Message,null)};
				invoker.AsyncInvoke(Globals.errorDelegate, parms);
			}
		}
		
		/// <summary>
		/// Applies OCA group changes to orders on the configured account; without that account, the
		/// whole element is ignored and no confirmations are sent. Groups cancelled earlier in the
		/// same element are recorded in ocaList, so a later modification of one of those groups
		/// cancels nothing.
		/// </summary>
		private void handleOCA(XmlNode data)
		{
			Account acct = connection.Accounts.FindByName(Globals.Settings.Collective2Account);
			
			if (acct == null)
				return;
			
			ArrayList ocaList = new ArrayList();
			
			try
			{	
				foreach (XmlNode node in data.ChildNodes)
				{
				    if (node.LocalName == "groupmodified")
				    {
				    	string groupId = string.Empty;
				    	
				        foreach(XmlNode subnode in node.ChildNodes)
				        {					        
				            if (subnode.LocalName == "groupid")
				            {
				            	groupId = subnode.InnerText;
				            }
				            else if (subnode.LocalName == "sigid")
				            {
				            	// groupid must come before the sigid children, because until then
				            	// groupId is empty and each sigid is skipped. A listed order is
				            	// cancelled only when its current OCA group differs from the
				            	// modified group.
				            	if (groupId.Length > 0 && !ocaList.Contains(groupId))
				            	{
				            		Order o = acct.Orders.FindByToken(subnode.InnerText);
				            		
				            		if ((o != null) && !o.OcaGroup.Equals(groupId))
				            		{
				            			o.Cancel();
				            		}
				            	}
				            }
				        }
				        
				        // A confirmation is sent for each groupmodified element, even when its
				        // groupId stayed empty.
				        this.confirmModifyOCA(groupId);
				    }
				    else if (node.LocalName == "groupcanceled")
				    {
				    	string groupId = string.Empty;
				    	
				        foreach(XmlNode subnode in node.ChildNodes)
				        {					        
				            if (subnode.LocalName == "groupid")
				            {
				            	groupId = subnode.InnerText;
				            	// Recorded so that a later groupmodified element for the same
				            	// group cancels nothing.
				            	ocaList.Add(groupId);
				            }
				            else if (subnode.LocalName == "sigid")
				            {
				            	Order o = acct.Orders.FindByToken(subnode.InnerText);
				            	
				            	if (o != null)
				            	{
				            		// Every listed order found by token is cancelled, whatever its
				            		// current group.
				            		o.Cancel();
				            	}
				            }
				        }
				        
				        // Sent once per groupcanceled element, after all of its listed orders have
				        // been handled.
				        this.confirmCancelOCA(groupId);
				    }
				}
			}
			catch (Exception ex)
			{
				object[] parms = new object[] {
							new ErrorEventArgs(this, ErrorCode.Order, "Collective2 handleOCA error: " + ex.Message,null)};
				invoker.AsyncInvoke(Globals.errorDelegate, parms);
			}
		}
		#endregion
	}
}
