/*
 * Turns e-mail into broker orders and reports order activity back by e-mail, all from one
 * OrderHandler instance. SpinUp starts a background thread whose loop wakes every second. On each
 * pass it flushes the shared outgoing mail queue over SMTP once the send interval has passed. On
 * its own interval it reads a POP3 mailbox for new order mails or for Accept/Refuse replies to
 * pending confirmations. Event handlers attached in the constructor feed the same queue from other
 * threads: pending-order requests become dialog or e-mail confirmations, errors and connection
 * notices become reports, and account executions and order-state changes become reports built on
 * thread-pool threads. Enqueue, Peek and Dequeue on that queue are done under a lock on it, and
 * most notifications to the rest of the program go through the SynchronizeInvoke passed in.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using PelneRio.Mail.Pop;
using PelneRio.Mail.Smtp;
using TradeMagic.Cbi;

namespace PelneRio
{
  /// <summary>
  /// OrderConfirmation class handles confirmation delegate logic.
  /// </summary>
  public class OrderHandler
  {
    /// <summary>
    /// What the polling loop recognized in a retrieved message. The names Accept and Refuse are
    /// themselves the words searched for, upper-cased, in a reply body, so renaming them changes
    /// which replies are understood. TBOrder marks a new order mail whose subject holds the order
    /// password, and None means nothing usable was found.
    /// </summary>
    private enum Command
    {
      None = 0,
      Accept,
      Refuse,
      TBOrder
    }

    /// <summary>
    /// Kind of a queued outgoing e-mail. SendEmails uses it only in trace output and to word the
    /// log line for confirmations; it does not change how a message is sent.
    /// </summary>
    private enum EmailCode
    {
      Error = 0,
      Confirmation,
      OrderStatus,
      Execution,
      Connection,
      InvalidOrder
    }

    /// <summary>
    /// Fixed opening text placed before the order table in every confirmation request e-mail built
    /// in Globals_PendingOrders.
    /// </summary>
    const string eMailIntro = 
      "An order has been submitted to PelneRio.\n\n"
      + "Please reply to this message to confirm or cancel this order.\n\n";
		
    // Private members //
    private Thread thread;
    /// <summary>
    /// Hands error, queue and pending-order notifications from worker threads to the invoker.
    /// AsyncInvoke is used for all of them except POP failures, which use the blocking Invoke.
    /// </summary>
    private SynchronizeInvoke synchronizeInvoke;
    private Connection connection = null;
    /// <summary>
    /// Outgoing e-mails shared by the event handlers, the thread-pool report builders and
    /// SendEmails on the polling thread. Every Enqueue, Peek and Dequeue happens inside
    /// lock(messages); the capacity of 20 is only a starting size and the queue grows as needed.
    /// </summary>
    private Queue messages = new Queue(20);		// queue of emails to send
    /// <summary>
    /// Set by SpinDown and reset by SpinUp; Start reads it at the top of every pass and returns
    /// when it is true.
    /// </summary>
    private bool isCancelled;

    /// <summary>
    /// Class constructor.
    /// </summary>
    public OrderHandler(Connection connection, SynchronizeInvoke invoker)
    {
      // The connection is used later by OrderValidator and by the Connected check that decides
      // whether a mailed order must wait for confirmation.
      this.connection = connection;
      this.synchronizeInvoke = invoker;

      // attach event handlers
      Globals.PendingOrders += new PendingOrdersEventHandler(Globals_PendingOrders);
      Globals.Error += new ErrorEventHandler(Globals_Error);
      Globals.Connection += new ConnectionEventHandler(Globals_Connection);
      // Accounts announced through this event get their Execution and OrderStatus handlers in
      // Accounts_Account, which is how execution and order reports reach the mail queue.
      this.connection.Accounts.Account += new AccountEventHandler(Accounts_Account);
    }

    /// <summary>
    /// Sets object's thread into motion and starts it.
    /// </summary>
    public void SpinUp()
    {
      // Any existing thread is aborted and dropped before a new one is created and stored in the
      // same field, so repeated SpinUp calls do not leave an earlier loop referenced here.
      if(thread != null) 
      {
        thread.Abort();
        thread = null;
      }

      // create POP3 retrieval thread
      thread = new Thread(new ThreadStart(Start));
      thread.Name = "PelneRio POP Client";
      thread.Priority = ThreadPriority.Normal;

      // Cleared before Start so that a handler previously stopped with SpinDown does not make the
      // new loop return on its first pass.
      this.isCancelled = false;
      thread.Start();
    }
    
    /// <summary>
    /// Stops the object's thread.
    /// </summary>
    public void SpinDown()
    {
      // The flag lets the loop leave at its next pass. The Abort below ends it sooner, and Start
      // catches the ThreadAbortException so the POP client is still closed in its finally block.
      this.isCancelled = true;
      if(this.thread != null)
      {
        this.thread.Abort();
      }
      // Dropping the reference makes ThreadStatus report Unstarted. Pending e-mail confirmations
      // are cleared next, so a later Accept or Refuse reply finds no matching token in ReadToken
      // and is not treated as a confirmation.
      this.thread = null;
      // clear pending order list
      Globals.OrdersPending.Clear();
    }

    /// <summary>
    /// Returns the status of the threads state.
    /// </summary>
    public System.Threading.ThreadState ThreadStatus
    {
      get
      {
        // With no thread, whether never started or after SpinDown, the property reports Unstarted
        // rather than the state of a finished thread.
        if (this.thread != null)
        {
          return this.thread.ThreadState;
        }
        return System.Threading.ThreadState.Unstarted;
      }
    }

    /// <summary>
    /// Contains execution logic for handling email confirmations 
    /// </summary>
    private void Start() 
    {
      // create a container of handled messages //
      ArrayList processed = new ArrayList();

      // command and token are reset for each message below. The processed list created above holds
      // UIDLs of messages that gave no usable command, so each poll skips them instead of
      // downloading them again; it lives only as long as this thread.
      Command command = Command.None;
      string token = "";
      // create client object
      Mail.Pop.Pop3 client = new Mail.Pop.Pop3();
      // Both timestamps start at now, so the first SMTP flush and the first POP check each wait a
      // full interval after the thread starts.
      DateTime popTimeStamp = DateTime.Now, smtpTimeStamp = DateTime.Now;

      // main loop //
      while(true)
      {
        // check for cancellation request
        if(this.isCancelled) 
        {
          // Returning here ends the thread normally. The POP client is connected only inside the
          // try block below and closed in its finally, so nothing is left open.
          return;
        }

        // release execution time slice
        Thread.Sleep(1000); 

        // Flushing needs the server, sender, port and recipient all set; if any is missing, queued
        // e-mails stay in the queue until the settings are complete.
        if(Globals.Settings.SmtpEnabled) 
        {
          if(Globals.Settings.SmtpServer.Length > 0
            && Globals.Settings.SmtpFrom.Length > 0
            && Globals.Settings.SmtpServerPort > 0
            && Globals.Settings.SmtpTo.Length > 0)
          {
            // The interval is in seconds and compared with >=, so with SmtpInterval 60 a flush
            // happens on the first one-second pass at least 60 seconds after the last flush.
            if(DateTime.Now.Subtract(smtpTimeStamp).TotalSeconds >= Globals.Settings.SmtpInterval)
            {
              SendEmails();
              smtpTimeStamp = DateTime.Now;
            }
          }
        }

        // Mail is read only when both POP and AutoTrade are on. A missing server, password, login
        // or port skips the rest of this pass with continue; the next pass checks cancellation and
        // sleeps another second before trying again.
        if(Globals.Settings.PopEnabled) 
        {
          if(Globals.Settings.AutoTrade) 
          {
            if(Globals.Settings.PopServer.Length < 1 || Globals.Settings.PopPassword.Length < 1) 
            {
              continue; // try again on the next pass //
            }

            if(Globals.Settings.PopLogin.Length < 1 || Globals.Settings.PopServerPort < 1) 
            {
              continue; // try again on the next pass //
            }

            // Uses > where the SMTP check uses >=, so with PopInterval 30 the check runs on the
            // first pass more than 30 seconds after the last one.
            if(DateTime.Now.Subtract(popTimeStamp).TotalSeconds > Globals.Settings.PopInterval) 
            {
              try 
              {
                // The timestamp is updated before connecting, so a failed connect or login also
                // waits a full PopInterval before the next attempt. Settings are copied onto the
                // same client object at every check, so changed settings take effect on the next
                // poll.
                if(Globals.Settings.LogLevel > 2) 
                {
                  Trace.WriteLine("(Messaging.Start) POP e-mail check.");
                }

                // update timestamp
                popTimeStamp = DateTime.Now;

                // setup client //
                client.Host = Globals.Settings.PopServer;
                client.Password = Globals.Settings.PopPassword;
                client.Port = Globals.Settings.PopServerPort;
                client.UserName = Globals.Settings.PopLogin;
                client.TimeOut = Globals.Settings.PopTimeout;

                // establish connection //
                client.Connect();
                // The loop below reads MessageCount after GetAccountStat, with message numbers
                // running from 1 up to that count.
                client.Login();

                // get new mail stats //
                client.GetAccountStat(); // MessageCount

                // examine basic messages // 
                for(int i = 1; i <= client.MessageCount; i++) 
                {
                  // get message header //
                  Pop3Message requestMsg = client.GetMessageHeader(i);
                  // Only the header is fetched first, so messages already recorded as unusable by
                  // their UIDL are skipped without downloading their bodies.
                  if(!processed.Contains(requestMsg.Uidl)) 
                  {
                    // initialize command to a known value //
                    command = Command.None;
                    // initialize token to a known value //
                    token = "";

                    // retrieve entire message //
                    Pop3Message responseMsg = client.GetMessage(i);

                    // attempt to read token //
                    token = ReadToken(responseMsg);

                    // Refuse is tested before Accept, so a reply containing both words counts as a
                    // refusal. Matching is a case-insensitive substring search over the whole
                    // body, so text such as "please refuse" matches, and it counts only when
                    // ReadToken found a pending order token in the subject.
                    if(responseMsg.Body.ToUpper(CultureInfo.InvariantCulture).IndexOf(
                      Command.Refuse.ToString(
                        CultureInfo.InvariantCulture).ToUpper(CultureInfo.InvariantCulture)) > -1 && token.Length > 0) 
                    {
                      command = Command.Refuse;
                    } 
                    else 
                    {
                      if(responseMsg.Body.ToUpper(CultureInfo.InvariantCulture).IndexOf(
                        Command.Accept.ToString(
                          CultureInfo.InvariantCulture).ToUpper(CultureInfo.InvariantCulture)) > -1 && token.Length > 0) 
                      {
                        command = Command.Accept;
                      } 
                      else 
                      {
                        // Without a recognized confirmation, a mail becomes a new order only when
                        // a non-empty order password appears in the subject; this IndexOf is
                        // case-sensitive.
                        if(Globals.Settings.OrderPassword.Length > 0 && responseMsg.Subject.IndexOf(Globals.Settings.OrderPassword) > -1) 
                        {
                          command = Command.TBOrder;
                        }
                      }
                    }
					
                    // Unusable messages stay on the server, but their UIDL is remembered so that
                    // later polls in this thread skip them.
                    if(command == Command.None) 
                    {
                      // add to processed queue //
                      // ONLY if there is COMPLETE failure...e.g., unhandled order //
                      // or corrupt command message like accept without pretext //
                      processed.Add(requestMsg.Uidl);
                    } 
                    else if(command == Command.TBOrder) 
                    {
                      if(Globals.Settings.LogLevel > 1)
                      {
                        Trace.WriteLine("(Messaging.Start) Processing new e-mail order: "
                          + responseMsg.Body);
                      }

                      // handle HTML emails //
                      if(responseMsg.IsHtml) 
                      {
                        // HTML orders, mails with attachments and empty bodies are each reported
                        // as order errors and not parsed. In every one of these cases the message
                        // is still deleted from the server after this chain.
                        object[] args = new object[] 
                          {
                            new ErrorEventArgs(this, ErrorCode.Order, "PelneRio does not support HTML e-mails.\n"
                                                   + (responseMsg.Body.Length == 0 ? String.Empty : "\n\t" + responseMsg.Body), null)
                          };

                        synchronizeInvoke.AsyncInvoke(Globals.errorDelegate, args);
                      } 
                      // handle messages with attachements //
                      else if(responseMsg.HasAttachments) 
                      {							
                        object[] args = new object[] 
                          {
                            new ErrorEventArgs(this, ErrorCode.Order, "PelneRio does not support e-mail attachements.\n"
                              + (responseMsg.Body.Length == 0 ? String.Empty : "\n\t" + responseMsg.Body), null)
                          };
                        synchronizeInvoke.AsyncInvoke(Globals.errorDelegate, args);
                      } 
                      // handle null messages //
                      else if(responseMsg.Body.Length == 0) 
                      {
                        // The body is empty on this branch, so the conditional adds nothing to the
                        // error text.
                        object[] args = new object[] 
                          {
                            new ErrorEventArgs(this, ErrorCode.Order, "Order not found in e-mail body.\n"
                              + (responseMsg.Body.Length == 0 ? String.Empty : "\n\t" + responseMsg.Body), null)
                          };
                        synchronizeInvoke.AsyncInvoke(Globals.errorDelegate, args);
                      } 
                      else 
                      {
                        // check to see if email orders are allowed //
                        if(!Globals.Settings.AcceptEmailOrders) 
                        {
                          // With e-mail orders disabled, the message body is included in the
                          // report and the message is then deleted like the others, so it is not
                          // kept for later.
                          object[] args = new object[] 
                          {
                            new ErrorEventArgs(this, ErrorCode.Order, "E-mail orders not allowed.  Deleting"
                              + " message.\n\t" + responseMsg.Body, null)
                          };
                          synchronizeInvoke.AsyncInvoke(Globals.errorDelegate, args);
                        } 
                        else 
                        {							
                          // try parsing the body //
                          try 
                          {
                            // get order age in minutes  //
                            double orderAge = Math.Round(DateTime.Now.Subtract(responseMsg.Date).TotalMinutes + 1, 0);

                            // create common string from responseMsg body replacing \r\n - or newline 
                            // characters with \n encapsulating \r\n characters
                            string responseBody = responseMsg.Body.Replace("\r\n\r\n", "\r\n").Replace("\r", null);

                            // now create an array of lines from responseBody split at \n characters //
                            string[] responseBodies = responseBody.Split(char.Parse("\n"));

                            // trace logging //
                            if(Globals.Settings.LogLevel > 2) 
                            {
                              // By this point orderAge is the message's age in minutes plus one,
                              // rounded: a mail dated 4.2 minutes ago gives 5. The split first
                              // collapses doubled CRLF pairs into one and then deletes every CR,
                              // so "A\r\n\r\nB\r\nC" becomes the three lines A, B and C.
                              Trace.WriteLine("(Messaging.Start) E-mail body contains " + responseBodies.Length.ToString(CultureInfo.CurrentCulture) + " lines.");
                            }

                            // iterate through the lines and parse each one //
                            for(int j = 0; j < responseBodies.Length; j++) 
                            {
                              // trace logging //
                              if(Globals.Settings.LogLevel > 2) 
                              {
                                Trace.WriteLine("(Messaging.Start) Parsing e-mail line " + (j+1).ToString(CultureInfo.CurrentCulture)
                                  + "/" + responseBodies.Length.ToString(CultureInfo.CurrentCulture));
                              }

                              // Blank lines can still occur, for example from three CRLFs in a
                              // row, and are skipped without producing an order or an error.
                              if(responseBodies[j].Length == 0) 
                              {
                                if(Globals.Settings.LogLevel > 2) 
                                {
                                  Trace.WriteLine("(Messaging.Start) Line " + (j+1).ToString(CultureInfo.CurrentCulture)
                                    + "/" + responseBodies.Length.ToString(CultureInfo.CurrentCulture) + " is empty.");
                                }

                                continue; // no sense going on with an empty //
                              }

                              // parse order from a line of the mail body //
                              OrderParser orderParser = new OrderParser(responseBodies[j].Replace("\r", String.Empty).Replace("\n", String.Empty).Trim());

                              // do not process email orders older than a specified timestamp //
                              if(Globals.Settings.IgnoreOldOrders && orderAge > Globals.Settings.IgnoreInterval) 
                              {
                                // The same orderAge applies to every line, so when a mail is too
                                // old each order line in it is reported separately with its own
                                // token. The comparison is >: with IgnoreInterval 5, an age of 6
                                // is rejected and an age of 5 is accepted.
                                object[] args = new object[] 
                                  {
                                    new ErrorEventArgs(this, ErrorCode.Order, "E-mail order " + orderParser.Token + " is too old (" 
                                    + orderAge.ToString(CultureInfo.CurrentCulture) + " minutes).", orderParser)
                                  };

                                synchronizeInvoke.AsyncInvoke(Globals.errorDelegate, args);
                              } 
                              else 
                              {
                                // create validator class to check TradeMagic order database //
                                OrderValidator validator = new OrderValidator(orderParser, this.connection);

                                // abort processing order if checks are not passed //
                                if(validator.ErrorMessage.Length > 0) 
                                {
                                  // A non-empty ErrorMessage from the validator stops only this
                                  // line; later lines in the same mail are still parsed and
                                  // validated.
                                  object[] args = new object[] 
                                  {
                                    new ErrorEventArgs(this, ErrorCode.Order, validator.ErrorMessage, orderParser)
                                  };
                                  synchronizeInvoke.AsyncInvoke(Globals.errorDelegate, args);
                                } 
                                else 
                                {												
                                  // check to see if order confirmations is turned on //
                                  if(this.connection.ConnectionStatusId != ConnectionStatusId.Connected
                                    || Globals.Settings.OrderConfirmations == true) 
                                  {
                                    // add the order to the confirmation container //
                                    Globals.OrdersQueued.Enqueue(orderParser);
                                    // Orders go to the confirmation queue when the connection is
                                    // not Connected, even with confirmations off, or when
                                    // confirmations are on. The queue-add notification is raised
                                    // only after Enqueue.
                                    object[] args = new object[] 
                                  {
                                    new OrderQueueEventArgs(this, QueueAction.Add, orderParser)
                                  };
                                    synchronizeInvoke.AsyncInvoke(Globals.orderQueueDelegate, args);
                                  } 
                                  else 
                                  {
                                    // not asked for confirmation, go ahead and process the order //
                                    SendOrder(validator);
                                  }													
                                }
                              }
                            }
                          }  
                          catch (Exception ex) 
                          {
                            // Any exception while parsing ends the remaining lines of this
                            // message. The message is still deleted afterwards, the same as after
                            // a successful parse.
                            object[] args = new object[] 
                                  {
                                    new ErrorEventArgs(this, ErrorCode.Order, "E-mail parsing Error: " + ex.Message, null)
                                  };
                            synchronizeInvoke.AsyncInvoke(Globals.errorDelegate, args);
                          }
                        }
                      }
						
                      // delete message from server //
                      client.DeleteMessage(i);
						
                      // remove from processed stack, not much point in keeping it around //
                      processed.Remove(requestMsg.Uidl);
                    } 
                    else if(command == Command.Accept || command == Command.Refuse) 
                    {						
                      // notification of successful command processing //
                      // find order in confirmations sink //
                      if(Globals.Settings.LogLevel > 2) 
                      {
                        Trace.WriteLine("(Start) Processing e-mail confirmation.");
                      }

                      // Accept hands the stored OrderValidator to SendOrder, which raises the
                      // pending-order Remove notification itself; Refuse raises that notification
                      // here instead. Either way the token is then dropped from OrdersPending and
                      // the reply is deleted from the server, so each reply is acted on once.
                      if(command == Command.Accept) 
                      {
                        SendOrder((OrderValidator)Globals.OrdersPending[token]);
                      } 
                      else 
                      {
                        object[] args = new object[] 
                                  {
                                    new PendingOrdersEventArgs(this, QueueAction.Remove, (OrderValidator)Globals.OrdersPending[token])
                                  };
                        synchronizeInvoke.AsyncInvoke(Globals.pendingOrdersDelegate, args);
                      }
						
                      // delete order details from pending orders sink //
                      Globals.OrdersPending.Remove(token);
						
                      // delete message from server //
                      client.DeleteMessage(i);
						
                      // remove from processed stack, not much point in keeping it around //
                      processed.Remove(requestMsg.Uidl);
                    } 
                    else 
                    {
                      // unknown error, email it //
                      object[] args = new object[] 
                                  {
                                    new ErrorEventArgs(this, ErrorCode.Critical, "OrderConfirmation.Start error: Unknown order Command ("
                                    + command.ToString(CultureInfo.InvariantCulture) + ")", null)
                                  };
                      synchronizeInvoke.AsyncInvoke(Globals.errorDelegate, args);

                      processed.Add(requestMsg.Uidl);
                    }
                  }
                }
              } 
              catch (PopException ex) 
              {
                // POP failures use the blocking Invoke, so the polling thread waits until the
                // error has been handed over. Globals_Error in this class returns early for
                // ErrorCode.Email, so these failures are not mailed by it.
                object[] args = new object[] 
                                  {
                                    new ErrorEventArgs(this, ErrorCode.Email, ex.Message, null)
                                  };
                synchronizeInvoke.Invoke(Globals.errorDelegate, args);
              } 
              catch (ThreadAbortException) 
              {
              } 
              catch (Exception e) 
              {
                // A ThreadAbortException from SpinUp or SpinDown is caught silently above. The
                // runtime raises it again at the end of that catch, so the thread still ends, but
                // only after finally has closed the client.
                object[] args = new object[] 
                                  {
                                    new ErrorEventArgs(this, ErrorCode.Critical, "Messaging.Start POP error: " + e.Message, null)
                                  };
                synchronizeInvoke.AsyncInvoke(Globals.errorDelegate, args);
              } 
              finally 
              {
                // release connection and cleanup dependencies //
                client.Close();
              }
            }
          }
        }
      }

    }

    /// <summary>
    /// Parses mail message subject line, reading its order token.
    /// </summary>
    /// <param name="message"></param>
    /// <returns></returns>
    private string ReadToken(Pop3Message message) 
    {
      // try to find token by examining subject //
      foreach(string key in Globals.OrdersPending.Keys) 
      {
        // Returns the first pending token, in the collection's enumeration order, that occurs
        // anywhere in the subject. For example, a reply subject "Re: Confirm ... Order #TB123"
        // matches a pending key TB123. An empty string means no pending order matched.
        if(message.Subject.IndexOf(key) > -1) 
        {
          return key;
        }
      }

      return "";
    }
	
    /// <summary>
    /// Creates a handled, queued, and delegated event.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void Globals_PendingOrders(object sender, PendingOrdersEventArgs e) 
    {
      // Only Add actions are handled, and Remove notifications pass through untouched. With
      // confirmations off the order is sent at once. Otherwise the dialog setting is checked
      // before the e-mail setting, and with neither on the order is neither sent nor stored.
      if(e.Action == QueueAction.Add) 
      {
        // check to see if auto send is enabled //
        if(!Globals.Settings.OrderConfirmations) 
        {
          this.SendOrder(e.Order);
        } 
        else 
        {
          // check to see if dialog or email confirmations //
          if(Globals.Settings.OrderConfirmationsDialog) 
          {
            // MessageBox.Show is modal and runs on whichever thread raised the event, holding that
            // thread until the user answers. Answering No sends a Remove notification back through
            // Globals.
            DialogResult answer = MessageBox.Show("Send " + e.Order + " ?", "Confirm Order",
              MessageBoxButtons.YesNo, MessageBoxIcon.Question);

            // check if user requests order to be sent //
            if(answer == DialogResult.Yes) 
            {
              SendOrder(e.Order);
            } 
            else 
            {
              // send order back up to be removed //
              Globals.SendPendingOrderEvent(new PendingOrdersEventArgs(this, QueueAction.Remove, e.Order));
            }
          } 
          else if(Globals.Settings.OrderConfirmationsEmail) 
          {
            // email your request //
            string CRLF = "\r\n";
            StringBuilder message = new StringBuilder();

            // Math.Min(80, 45) is 45, so the table opens and closes with a rule of 45 dashes. Each
            // label is padded with 15 minus its length in spaces so values line up at column 15:
            // "Time:" gets 10 spaces and "Order Type:" gets 4.
            message.Append(Convert.ToChar("-", CultureInfo.CurrentCulture), Math.Min(80, 45));
            message.Append(CRLF + "Time:");
            message.Append(Convert.ToChar(" ", CultureInfo.CurrentCulture), 15-"Time:".Length);
            message.Append(e.Order.OrderParser.TimeStamp.ToString(CultureInfo.CurrentCulture) + CRLF);

            message.Append("Order #:");
            message.Append(Convert.ToChar(" ", CultureInfo.CurrentCulture), 15-"Order #:".Length);
            message.Append(e.Order.OrderParser.Token + CRLF);

            message.Append("Broker:");
            message.Append(Convert.ToChar(" ", CultureInfo.CurrentCulture), 15-"Broker:".Length);
            message.Append(e.Order.Account.Connection.Options.Provider.Name + CRLF);

            message.Append("Account:");
            message.Append(Convert.ToChar(" ", CultureInfo.CurrentCulture), 15-"Account:".Length);
            message.Append(e.Order.Account.Name + CRLF);

            message.Append("Command:");
            message.Append(Convert.ToChar(" ", CultureInfo.CurrentCulture), 15-"Command:".Length);
            message.Append(e.Order.CommandType.Name + CRLF);

            // don't append these flags if cancel command //
            if(e.Order.CommandType.Id != CommandTypeId.Cancel && e.Order.CommandType.Id != CommandTypeId.CancelAll
              && e.Order.CommandType.Id != CommandTypeId.CloseAll) 
            {
              // CloseAll is left out as well as the two cancel commands, so for all three the
              // table skips action, quantity, symbol, exchange, order type and prices.
              message.Append("Action:");
              message.Append(Convert.ToChar(" ", CultureInfo.CurrentCulture), 15-"Action:".Length);
              message.Append(Globals.FirstCharUpperCase(e.Order.Action.Name) + CRLF);

              message.Append("Quantity:");
              message.Append(Convert.ToChar(" ", CultureInfo.CurrentCulture), 15-"Quantity:".Length);
              // The "#,###" format prints thousands separators and no decimals, and prints nothing
              // at all for zero, so a quantity of 1500 shows as 1,500 under an en-US culture.
              message.Append(e.Order.Qty.ToString("#,###", CultureInfo.CurrentCulture) + CRLF);

              message.Append("Symbol:");
              message.Append(Convert.ToChar(" ", CultureInfo.CurrentCulture), 15-"Symbol:".Length);
              message.Append(e.Order.Symbol.FullName + CRLF);

              message.Append("Exchange:");
              message.Append(Convert.ToChar(" ", CultureInfo.CurrentCulture), 15-"Exchange:".Length);
              message.Append(e.Order.Symbol.Exchange.Name + CRLF);

              message.Append("Order Type:");
              message.Append(Convert.ToChar(" ", CultureInfo.CurrentCulture), 15-"Order Type:".Length);
              message.Append(Globals.FirstCharUpperCase(e.Order.OrderType.Name) + CRLF);

              // append limit and stop price //
              switch(e.Order.OrderType.Id) 
              {
                // Only Limit, Stop and StopLimit add price lines; Market and any other type add
                // none. Prices use the same "#,###" format, so 1234.56 is shown as 1,235 under an
                // en-US culture.
                case OrderTypeId.Limit:
                  message.Append("Limit:");
                  message.Append(Convert.ToChar(" ", CultureInfo.CurrentCulture), 15-"Limit:".Length);
                  message.Append(e.Order.Limit.ToString("#,###", CultureInfo.CurrentCulture) + CRLF);
                          
                  break;
                case OrderTypeId.Stop:
                  message.Append("Stop:");
                  message.Append(Convert.ToChar(" ", CultureInfo.CurrentCulture), 15-"Stop:".Length);
                  message.Append(e.Order.Stop.ToString("#,###", CultureInfo.CurrentCulture) + CRLF);

                  break;
                case OrderTypeId.StopLimit:
                  message.Append("Stop:");
                  message.Append(Convert.ToChar(" ", CultureInfo.CurrentCulture), 15-"Stop:".Length);
                  message.Append(e.Order.Stop.ToString("#,###", CultureInfo.CurrentCulture) + CRLF);

                  message.Append("Limit:");
                  message.Append(Convert.ToChar(" ", CultureInfo.CurrentCulture), 15-"Limit:".Length);
                  message.Append(e.Order.Limit.ToString("#,###", CultureInfo.CurrentCulture) + CRLF);
                  break;
              }
            }

            // The Order Id line appears only when the validator carries a non-empty id.
            if(e.Order.OrderId.Length > 0) 
            {
              message.Append("Order Id:");
              message.Append(Convert.ToChar(" ", CultureInfo.CurrentCulture), 15-"Order Id:".Length);
              message.Append(e.Order.OrderId + CRLF);
            }

            message.Append(Convert.ToChar("-", CultureInfo.CurrentCulture), Math.Min(80, 45));  
														
            // keep the order until its confirmation arrives
            Globals.OrdersPending.Add(e.Order.OrderParser.Token, e.Order);
           
            // The order was stored under its token just above, before the e-mail is queued, so a
            // reply can already be matched. The same token goes into the subject, which is where
            // ReadToken looks for it.
            lock(messages)
            {
              messages.Enqueue(new Email("Confirm PelneRio Order #"
                + e.Order.OrderParser.Token, eMailIntro + message.ToString(), e.Order.OrderParser, EmailCode.Confirmation)); 
            }
          }
        }
      } 
    }

    /// <summary>
    /// Handles emailing of errors received from handler Invoker control.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void Globals_Error(object sender, ErrorEventArgs e) 
    {
      // Starts as Error, so Critical and any ErrorCode not listed in the switch produce an Error
      // e-mail.
      EmailCode code = EmailCode.Error;

      // if smtp mailing is turned off, or mail notification of the specific invoker is turned off, quit //
      if(!Globals.Settings.SmtpEnabled) 
      {
        return;
      }

      // NoError and Email never produce mail. Email is the code used here for SMTP and POP
      // failures, so a mail failure does not queue more mail. Connection, Critical and Order each
      // need their own report setting to be on.
      switch(e.ErrorCode) 
      {
        case ErrorCode.NoError:
          return;
        case ErrorCode.Email:
          return;
        case ErrorCode.Connection:
          if(!Globals.Settings.SendConnectionReports) 
          {
            return;
          }

          code = EmailCode.Connection;
          break;
        case ErrorCode.Critical:
          if(!Globals.Settings.SendErrorReports) 
          {
            return;
          }

          code = EmailCode.Error;
          break;
        case ErrorCode.Order:
          if(!Globals.Settings.SendInvalidOrderReports) 
          {
            return;
          }

          code = EmailCode.InvalidOrder;
          break;
      }

      string CRLF = "\r\n";
      StringBuilder orderStrBuilder = new StringBuilder();

      // create listing of instruments involved in the failure //
      if(e.Order.Token.Length > 0) 
      {
        // The order table is built only when the order has a non-empty token. Unlike the
        // confirmation table, fields are appended as the parser holds them, and Stop and Limit
        // appear only when non-empty.
        orderStrBuilder.Append(Convert.ToChar("-", CultureInfo.CurrentCulture), Math.Min(80, 45));
        orderStrBuilder.Append(CRLF + "Time:");
        orderStrBuilder.Append(Convert.ToChar(" ", CultureInfo.CurrentCulture), 15-"Time:".Length);
        orderStrBuilder.Append(e.Order.TimeStamp.ToString(CultureInfo.CurrentCulture) + CRLF);

        orderStrBuilder.Append("Order #:");
        orderStrBuilder.Append(Convert.ToChar(" ", CultureInfo.CurrentCulture), 15-"Order #:".Length);
        orderStrBuilder.Append(e.Order.Token + CRLF);

        orderStrBuilder.Append("Account:");
        orderStrBuilder.Append(Convert.ToChar(" ", CultureInfo.CurrentCulture), 15-"Account:".Length);
        orderStrBuilder.Append(e.Order.Account + CRLF);

        orderStrBuilder.Append("Action:");
        orderStrBuilder.Append(Convert.ToChar(" ", CultureInfo.CurrentCulture), 15-"Action:".Length);
        orderStrBuilder.Append(e.Order.ActionType + CRLF);

        orderStrBuilder.Append("Quantity:");
        orderStrBuilder.Append(Convert.ToChar(" ", CultureInfo.CurrentCulture), 15-"Quantity:".Length);
        orderStrBuilder.Append(e.Order.Qty + CRLF);

        orderStrBuilder.Append("Symbol:");
        orderStrBuilder.Append(Convert.ToChar(" ", CultureInfo.CurrentCulture), 15-"Symbol:".Length);
        orderStrBuilder.Append(e.Order.Symbol + CRLF);

        orderStrBuilder.Append("Exchange:");
        orderStrBuilder.Append(Convert.ToChar(" ", CultureInfo.CurrentCulture), 15-"Exchange:".Length);
        orderStrBuilder.Append(e.Order.Exchange + CRLF);

        orderStrBuilder.Append("Order Type:");
        orderStrBuilder.Append(Convert.ToChar(" ", CultureInfo.CurrentCulture), 15-"Order Type:".Length);
        orderStrBuilder.Append(e.Order.OrderType + CRLF);

        if(e.Order.Stop.Length > 0) 
        {
          orderStrBuilder.Append("Stop:");
          orderStrBuilder.Append(Convert.ToChar(" ", CultureInfo.CurrentCulture), 15-"Stop:".Length);
          orderStrBuilder.Append(e.Order.Stop + CRLF);
        }

        if(e.Order.Limit.Length > 0) 
        {
          orderStrBuilder.Append("Limit:");
          orderStrBuilder.Append(Convert.ToChar(" ", CultureInfo.CurrentCulture), 15-"Limit:".Length);
          orderStrBuilder.Append(e.Order.Limit + CRLF);
        }

        if(e.Order.OrderId.Length > 0) 
        {
          orderStrBuilder.Append("Order Id:");
          orderStrBuilder.Append(Convert.ToChar(" ", CultureInfo.CurrentCulture), 15-"Order Id:".Length);
          orderStrBuilder.Append(e.Order.OrderId + CRLF);
        }

        orderStrBuilder.Append(Convert.ToChar("-", CultureInfo.CurrentCulture), Math.Min(80, 45));
      }

      string subject;
      string body;

      // For Order errors the table follows the message. Connection reports carry only the message,
      // and other codes name the token when there is one but leave out the table.
      if(e.ErrorCode == ErrorCode.Order) 
      {
        subject = "PelneRio Invalid Order Report";
        if(e.Order.Token.Length > 0) 
        {
          body = "Invalid order #" + e.Order.Token + ": "
            + e.Message + ".\n\n" + orderStrBuilder.ToString();
        } 
        else 
        {
          body = "Invalid order " + e.Message + ".\n\n"
            + orderStrBuilder.ToString();
        }
      } 
      else if (e.ErrorCode == ErrorCode.Connection) 
      {
        subject = "PelneRio Connection Status Report";
        body = e.Message + ".";
      } 
      else 
      {
        subject = "PelneRio Error Report";
        if(e.Order.Token.Length > 0) 
        {
          body = "Error processing order #" + e.Order.Token + ": "
            + e.Message + ".";
        } 
        else 
        {
          body = e.Message + ".";
        }
      }

      // queue email in container
      lock(messages) 
      {		
        // Enqueued under the same lock that SendEmails holds while sending, so this call waits
        // while a flush is in progress.
        messages.Enqueue(new Email(subject, body, e.Order,
          code)); 
      }
    }

    /// <summary>
    /// Handles emailing of messages received from connection Invoker control.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void Globals_Connection(object sender, ConnectionEventArgs e) 
    {
      // Connection notices become Connection-coded errors mailed through Globals_Error, which
      // checks SendConnectionReports again and builds the report.
      if(Globals.Settings.SendConnectionReports) 
      {
        Globals_Error(sender, new ErrorEventArgs(sender, ErrorCode.Connection, e.Message, null));
      }
    }

    /// <summary>
    /// Sends passed fully validated order to broker defined in order parser.
    /// </summary>
    /// <param name="validator"></param>
    private void SendOrder(OrderValidator validator)
    {
      // Three paths: CancelAll and CloseAll act on every order or position of the validator's
      // account, and any other command is turned into one broker order by Validate. Whichever path
      // runs, even after an error, a pending-order Remove notification for this validator is
      // raised at the end.
      if(validator.CommandType.Id == CommandTypeId.CancelAll) 
      {
        // A missing account is reported here; the null check before the lock below then skips the
        // work, so nothing is cancelled.
        if(validator.Account == null) 
        {
          object[] args = new object[] 
          {
            new ErrorEventArgs(this, ErrorCode.Order, "Could not cancel all orders: Missing Account parameter.", validator.OrderParser)
          };
          synchronizeInvoke.AsyncInvoke(Globals.errorDelegate, args);
        }

        if(Globals.Settings.LogLevel > 2) 
        {
          Trace.WriteLine("Cancelling all open orders.");
        }

        // iterate through all open orders and cancel //
        if(validator.Account != null)
        lock(validator.Account.Orders) 
        {
          // The orders collection is locked while it is iterated. Orders already Cancelled,
          // Filled, Rejected or PendingCancel are left alone; every other order is cancelled.
          foreach(Order order in validator.Account.Orders) 
          {
            // skip orders that are finished or already being cancelled //
            if(order.OrderState.Id != OrderStateId.Cancelled
              && order.OrderState.Id != OrderStateId.Filled
              && order.OrderState.Id != OrderStateId.Rejected
              && order.OrderState.Id != OrderStateId.PendingCancel) 
            {
              // append systemname to customText if not defined already //
              XmlText text = new XmlText(order.CustomText);
              // An order with no system name in its custom text is tagged CancelAll, which
              // SendOrderStatusReport later prints on its System line; an existing name is kept.
              if(text.SystemName.Length == 0) 
              {
                text.SystemName = "CancelAll";
                order.CustomText = text.ToString();
              }

              if(Globals.Settings.LogLevel > 1) 
              {
                Trace.WriteLine("Cancelling " + new OrderParser(order).ToString());
              }

              order.Cancel();
            }
          }
        }
      } 
      else if(validator.CommandType.Id == CommandTypeId.CloseAll) 
      {
        if(validator.Account == null) 
        {
          object[] args = new object[] 
          {
            new ErrorEventArgs(this, ErrorCode.Order, "Could not close all positions: Missing Account parameter.", validator.OrderParser)
          };
          synchronizeInvoke.AsyncInvoke(Globals.errorDelegate, args);
        }

        if(Globals.Settings.LogLevel > 1) 
        {
          Trace.WriteLine("Closing all open positions.");
        }

        // create separate closing orders for all //
        // open positions for defined validator account //
        if(validator.Account != null)
        lock(validator.Account.Positions) 
        {
          foreach(Position position in validator.Account.Positions) 
          {
            // Flat positions are skipped. A long position is closed with Sell and any other market
            // position with Buy, as a market order for the position's quantity with zero prices.
            if(position.Quantity != 0) 
            {
              ActionTypeId action;

              if(position.MarketPosition.Id == MarketPositionId.Long) 
              {
                action = ActionTypeId.Sell;
              } 
              else 
              {
                action = ActionTypeId.Buy;
              }

              // fall back to GTC if the connection has no day orders //
              TimeInForce tif = validator.Account.Connection.TimeInForce[TimeInForceId.Day];
              // Day time-in-force is preferred; if the connection has no Day entry, GTC is used.
              if(tif == null) 
              {
                tif = validator.Account.Connection.TimeInForce[TimeInForceId.Gtc];
              }

              // The token is "TB" followed by the number from Globals.Tokenizer.Next(1000000), for
              // example TB482913.
              string genToken = "TB" + Globals.Tokenizer.Next(1000000).ToString(CultureInfo.InvariantCulture);

              Order order = validator.Account.CreateOrder(position.Symbol, action, 
                OrderTypeId.Market, tif.Id, position.Quantity, 0, 0, genToken,
                validator.Account.Connection.OrderStates[OrderStateId.Initialized],
                "", "", null, null);

              // When CreateOrder returns null, this position is skipped with no report and the
              // loop moves on.
              if(order != null) 
              {
                // append systemname to customText if not defined already //
                XmlText text = new XmlText(order.CustomText);
                if(text.SystemName.Length == 0) 
                {
                  text.SystemName = "CloseAll";
                  order.CustomText = text.ToString();
                }

                if(Globals.Settings.LogLevel > 1) 
                {
                  Trace.WriteLine("Sending " + new OrderParser(order).ToString());
                }

                Globals.SendOrder(order);
              }
            }
          }
        }
      } 
      else 
      {
        try 
        {
          // transform the parsed order into a broker object //
          Order order = validator.Validate();

          // Validate builds the broker order. A null order or any error text both count as failure
          // and are reported with the parser, so the report can list the order.
          if(order == null || validator.ErrorMessage.Length > 0) 
          {
            object[] args = new object[] 
            {
              new ErrorEventArgs(this, ErrorCode.Order, validator.ErrorMessage, validator.OrderParser)
            };
            synchronizeInvoke.AsyncInvoke(Globals.errorDelegate, args);
          } 
          else 
          {
            // send either cancel or place command to the broker //
            switch(validator.CommandType.Id) 
            {
              // Cancel and Change act on the order Validate returned, while Place hands it to
              // Globals.SendOrder. Change also writes the order to the database. Any other command
              // type does nothing here.
              case CommandTypeId.Cancel: 
                if(Globals.Settings.LogLevel > 1) 
                {
                  Trace.WriteLine("Cancelling " + new OrderParser(order).ToString());
                }

                order.Cancel();
                break;
              case CommandTypeId.Place: 
                if(Globals.Settings.LogLevel > 1) 
                {
                  Trace.WriteLine("Sending " + new OrderParser(order).ToString());
                }

                Globals.SendOrder(order);
                break;
              case CommandTypeId.Change:
                if(Globals.Settings.LogLevel > 1) 
                {
                  Trace.WriteLine("Replacing " + new OrderParser(order).ToString());
                }

                order.Change();
                TradeMagic.Cbi.Globals.DB.Update(order, false);
                break;
            }
          }
        } 
        catch (Exception e) 
        {
          // Any exception from validating or submitting is reported as Critical, with whatever
          // error text the validator gathered appended.
          object[] args = new object[] 
          {
            new ErrorEventArgs(this, ErrorCode.Critical, e.Message + ". (SendOrder) Could not send the order to the broker. " 
                                   + validator.ErrorMessage, validator.OrderParser)
          };
          synchronizeInvoke.AsyncInvoke(Globals.errorDelegate, args);
        }
      }

      // remove confirmation order which has been processed //
      object[] args1 = new object[]
      {
        new PendingOrdersEventArgs(this, QueueAction.Remove, validator),
      };
      // Raised on every path, including CancelAll or CloseAll with no account and after failures,
      // so listeners to pendingOrdersDelegate learn the validator is done with, whatever the
      // outcome.
      synchronizeInvoke.AsyncInvoke(Globals.pendingOrdersDelegate, args1);
    }

    /// <summary>
    /// Queued e-mail message.
    /// </summary>
    private class Email 
    {
      /// <summary>
      /// Class constructor.
      /// </summary>
      /// <param name="subject">message subject</param>
      /// <param name="body">message body</param>
      /// <param name="order">order the message refers to</param>
      /// <param name="code">kind of message</param>
      public Email(string subject, string body, OrderParser order, EmailCode code) 
      {
        // The four values are set only here; the class exposes them through getters and has no
        // setters.
        this.subject = subject;
        this.body = body;
        this.order = order;
        this.code = code;
      }

      // Public members //
      public string Body 
      {
        get 
        {
          return body;
        }
      }

      public string Subject 
      {
        get 
        {
          return subject;
        }
      }
      public OrderParser Order 
      {
        get 
        {
          // SendEmails reads this parser's Token for confirmation trace lines and passes it with
          // send-failure reports.
          return order;
        }
      }
      public EmailCode Code 
      {
        get 
        {
          return code;
        }
      }

      // Private members //
      private string subject;
      private string body;
      private OrderParser order;
      private EmailCode code;
    }
	
    // Sends the queued e-mails //
    private void SendEmails() 
    {
      // check if there are any emails in the queue //
      if(messages.Count == 0) 
      {
        // Runs on the polling thread. With nothing queued, no SMTP connection is made.
        return;
      }


      // send the emails //
      Mailer mailer = new Mailer();
      // A failed connect is reported with ErrorCode.Email and the queue is left intact for the
      // next interval.
      if(!mailer.Connect(Globals.Settings.SmtpServer, Globals.Settings.SmtpServerPort)) 
      {
        object[] args = new object[] 
        {
          new ErrorEventArgs(this, ErrorCode.Email, "Connection failed: " + mailer.Err.Message, null)
        };
        synchronizeInvoke.AsyncInvoke(Globals.errorDelegate, args);

        return;
      }

      // When the server requires authorization, the SMTP login and password are used if a custom
      // logon is set, and the POP login and password otherwise; without authorization, both are
      // empty strings.
      if(!mailer.AuthLogin(Globals.Settings.SmtpServerRequiresAuthorization 
        ? Globals.Settings.SmtpUseCustomLogon ? Globals.Settings.SmtpLogin : Globals.Settings.PopLogin : "",
        Globals.Settings.SmtpServerRequiresAuthorization 
        ? Globals.Settings.SmtpUseCustomLogon ? Globals.Settings.SmtpPassword : Globals.Settings.PopPassword : "")) 
      {
        object[] args = new object[] 
        {
          new ErrorEventArgs(this, ErrorCode.Email, "Authorization failed: " + mailer.Err.Message, null)
        };
        synchronizeInvoke.AsyncInvoke(Globals.errorDelegate, args);
        // After a failed login the connection is closed before returning, and queued e-mails wait
        // for the next interval.
        mailer.Disconnect();

        return;
      }			

      // The lock is held for the whole send loop, so handlers that enqueue wait until the flush
      // ends. Peek before Dequeue keeps each message at the head until it has been sent.
      lock(messages) 
      {		
        while(messages.Count > 0) 
        {
          Email email = (Email)messages.Peek();

          if(Globals.Settings.LogLevel > 2) 
          {
            Trace.WriteLine("Sending " + email.Code.ToString(CultureInfo.CurrentCulture) + " email.");
          }

          // send queued message // 
          if(!mailer.SendMessage(Globals.Settings.SmtpFrom, Globals.Settings.SmtpTo, email.Subject, email.Body, 
            Mailer.MailFormat.Text)) 
          {
            // A failed send stops the loop with the failed message still first, so it and every
            // message behind it are retried, in the same order, after SmtpInterval seconds.
            object[] args = new object[] 
            {
              new ErrorEventArgs(this, ErrorCode.Critical, "Failed to send message: " + mailer.Err.Message + ".  Retrying in "
              + Globals.Settings.SmtpInterval.ToString(CultureInfo.CurrentCulture) + " seconds.", email.Order)
            };
            synchronizeInvoke.AsyncInvoke(Globals.errorDelegate, args);
						
            // exit loop so that emails can be sent again //
            break;
          } 
          else 
          {
            if(Globals.Settings.LogLevel > 2) 
            {
              // Confirmations log their token when it is non-empty; every other kind logs only its
              // code name.
              if(email.Code == EmailCode.Confirmation)
              {
                if(email.Order.Token.Length > 0)
                {
                  Trace.WriteLine("Order confirmation #" + email.Order.Token + " has been sent.");
                }
                else 
                {
                  Trace.WriteLine("Order confirmation has been sent.");
                }
              } 
              else 
              {
                Trace.WriteLine(email.Code.ToString(CultureInfo.CurrentCulture) + " email has been sent.");
              }
            }

            // finished, toss message //
            messages.Dequeue();
          }
        }
      }

      // Disconnect runs after the lock is released, including when the loop stopped on a failed
      // send.
      if(!mailer.Disconnect()) 
      {
        object[] args = new object[] 
        {
          new ErrorEventArgs(this, ErrorCode.Email, "Disconnection failed: " + mailer.Err.Message, null)
        };
        synchronizeInvoke.AsyncInvoke(Globals.errorDelegate, args);
      }
    }

    private void Accounts_Account(object sender, AccountEventArgs e)
    {
      // Each account announced by the connection gets both handlers, so its executions and
      // order-state changes can reach the mail queue.
      e.Account.Execution += new ExecutionUpdateEventHandler(Account_Execution);
      e.Account.OrderStatus += new OrderStatusEventHandler(Account_OrderStatus);
    }

    private void Account_Execution(object sender, ExecutionUpdateEventArgs e)
    {
      // Reports go out only with SMTP and execution reports on. Building the report is moved to
      // the thread pool, so the event source is not held up, including by the one-second pause in
      // SendExecutionReport.
      if(!Globals.Settings.SmtpEnabled || !Globals.Settings.SendExecutionReports)
        return;

      ThreadPool.QueueUserWorkItem(new WaitCallback(SendExecutionReport), e);
    }

    private void Account_OrderStatus(object sender, OrderStatusEventArgs e)
    {
      if(Globals.Settings.LogLevel > 1) 
      {
        // Rejections and cancellations also log the broker's native error as the reason.
        if(e.OrderState.Id == OrderStateId.Rejected || e.OrderState.Id == OrderStateId.Cancelled) 
        {
          Trace.WriteLine("Order " + e.OrderState.Name + ": " + new OrderParser(e.Order).ToString() + ", Reason: " + e.NativeError);
        } 
        else 
        {
          Trace.WriteLine("Order " + e.OrderState.Name + ": " + new OrderParser(e.Order).ToString());
        }
      }

      // skip sending email if admin mail is off or reports turned off //
      if(!Globals.Settings.SmtpEnabled || !Globals.Settings.SendOrderReports)
        return;

      // depending upon OrderStateId, generate correct email //
      if(e.OrderState.Id != OrderStateId.Accepted && e.OrderState.Id != OrderStateId.Rejected
        && e.OrderState.Id != OrderStateId.Cancelled)
        return;

      // Only Accepted, Rejected and Cancelled states get this far; SendOrderStatusReport checks
      // the same three states again and returns on any other.
      ThreadPool.QueueUserWorkItem(new WaitCallback(SendOrderStatusReport), e);
    }

    private void SendExecutionReport(object ExecutionStatus) 
    {
      // Runs on a thread-pool thread with the execution event args as its state. It builds three
      // sections (the execution, the current position for the symbol, and account statistics) and
      // then queues an Execution e-mail.
      ExecutionUpdateEventArgs e = (ExecutionUpdateEventArgs)ExecutionStatus;
      Currency currency = null;
      AccountItemType type = null;

      string subject = "PelneRio Execution Report";
      string CRLF = "\r\n";
      int working = 0;

      // pause to allow other status events to be processed //
      Thread.Sleep(1000);

      // A non-simulated account of this provider reports amounts in the base currency from its
      // IBOptions; every other account, including a simulated one of the same provider, uses US
      // dollars.
      if(e.Account.Connection.Options.Provider.Id == ProviderTypeId.InteractiveBrokers && e.Account.IsSimulation == false)
      {
        currency = e.Account.Currencies[((IBOptions)e.Account.Connection.Options).BaseCurrency];
      } 
      else 
      {
        currency = e.Account.Currencies[CurrencyId.USDollar];
      }

      StringBuilder text = new StringBuilder();
      // compose execution and order information //
      text.Append("\n" + "Execution" + CRLF);
      // Math.Min(60, 90) is 60, so section rules are 60 dashes. Labels here are padded to column
      // 30: "Maintenance Margin Overnight:" is 29 characters and gets one space.
      text.Append(Convert.ToChar("-", CultureInfo.CurrentCulture), Math.Min(60, 90));
      text.Append(CRLF + "Time:");
      text.Append(Convert.ToChar(" ", CultureInfo.CurrentCulture), 30-"Time:".Length);
      text.Append(e.Time.ToString(CultureInfo.CurrentCulture) + CRLF);

      text.Append("Broker:");
      text.Append(Convert.ToChar(" ", CultureInfo.CurrentCulture), 30-"Broker:".Length);
      text.Append(e.Account.Connection.Options.Provider.Name + CRLF);

      text.Append("Account:");
      text.Append(Convert.ToChar(" ", CultureInfo.CurrentCulture), 30-"Account:".Length);
      text.Append(e.Account.Name + CRLF);

      // match up order if exists //
      Order order = e.Account.Orders.FindByOrderId(e.OrderId);
      // The TB Order line appears only when the execution's order id matches an order in the
      // account; without a match, no e-mail is queued at the end.
      if(order != null) 
      {
        text.Append("TB Order:");
        text.Append(Convert.ToChar(" ", CultureInfo.CurrentCulture), 30-"TB Order:".Length);
        text.Append(order.Token + CRLF);
      }

      text.Append("Symbol:");
      text.Append(Convert.ToChar(" ", CultureInfo.CurrentCulture), 30-"Symbol:".Length);
      text.Append(e.Symbol.FullName + CRLF);

      text.Append("Exchange:");
      text.Append(Convert.ToChar(" ", CultureInfo.CurrentCulture), 30-"Exchange:".Length);
      text.Append(e.Symbol.Exchange.Name + CRLF);

      text.Append("Quantity:");
      text.Append(Convert.ToChar(" ", CultureInfo.CurrentCulture), 30-"Quantity:".Length);
      text.Append(e.Quantity.ToString("#,###", CultureInfo.CurrentCulture) + CRLF);

      text.Append("Avg. Price:");
      text.Append(Convert.ToChar(" ", CultureInfo.CurrentCulture), 30-"Avg. Price:".Length);
      text.Append(e.AvgPrice.ToString(CultureInfo.CurrentCulture) + CRLF);

      // Cost is average price times quantity: 2 at 101.25 gives 202.5, printed with "N" as 202.50
      // under an en-US culture.
      double cost = e.AvgPrice * e.Quantity;

      text.Append("Cost:");
      text.Append(Convert.ToChar(" ", CultureInfo.CurrentCulture), 30-"Cost:".Length);
      text.Append(cost.ToString("N", CultureInfo.CurrentCulture) + CRLF);

      text.Append("Execution Id:");
      text.Append(Convert.ToChar(" ", CultureInfo.CurrentCulture), 30-"Execution Id:".Length);
      text.Append(e.ExecutionId + CRLF);

      text.Append("Order Id:");
      text.Append(Convert.ToChar(" ", CultureInfo.CurrentCulture), 30-"Order Id:".Length);
      text.Append(e.OrderId + CRLF);

      text.Append(Convert.ToChar("-", CultureInfo.CurrentCulture), Math.Min(60, 90));

      // show current position information //
      Position position = e.Account.Positions.FindBySymbol(e.Symbol);
		

      // composition position information //
      text.Append("\n\n" + "\nCurrent Position" + CRLF);
      text.Append(Convert.ToChar("-", CultureInfo.CurrentCulture), Math.Min(60, 90));

      text.Append("\nMarket pos.:");
      text.Append(Convert.ToChar(" ", CultureInfo.CurrentCulture), 30-"Market pos.:".Length);
      text.Append(Globals.FirstCharUpperCase(e.MarketPosition.Name) + CRLF);

      text.Append("Symbol:");
      text.Append(Convert.ToChar(" ", CultureInfo.CurrentCulture), 30-"Symbol:".Length);
      text.Append(e.Symbol.FullName + CRLF);

      text.Append("Quantity:");
      text.Append(Convert.ToChar(" ", CultureInfo.CurrentCulture), 30-"Quantity:".Length);

      // Without a position for the symbol, quantity and average price print as 0. A position with
      // quantity 0 prints an empty value, because "#,###" writes nothing for zero.
      if(position != null) 
      {
        text.Append(position.Quantity.ToString("#,###", CultureInfo.CurrentCulture) + CRLF);
      } 
      else 
      {
        text.Append("0" + CRLF);
      }

      text.Append("Avg. Price:");
      text.Append(Convert.ToChar(" ", CultureInfo.CurrentCulture), 30-"Avg. Price:".Length);

      if(position != null) 
      {
        text.Append(position.AvgPrice.ToString("N", CultureInfo.CurrentCulture) + CRLF);
      } 
      else 
      {
        text.Append("0" + CRLF);
      }

      text.Append(Convert.ToChar("-", CultureInfo.CurrentCulture), Math.Min(60, 90));

      // compose account statistics //
      text.Append("\n\n" + "\nAccount Statistics" + CRLF);
      text.Append(Convert.ToChar("-", CultureInfo.CurrentCulture), Math.Min(60, 90));

      text.Append(CRLF +  "Broker:");
      text.Append(Convert.ToChar(" ", CultureInfo.CurrentCulture), 30-"Broker:".Length);
      text.Append(e.Account.Connection.Options.Provider.Name + CRLF);

      text.Append("Account:");
      text.Append(Convert.ToChar(" ", CultureInfo.CurrentCulture), 30-"Account:".Length);
      text.Append(e.Account.Name + CRLF);

      text.Append("Positions:");
      text.Append(Convert.ToChar(" ", CultureInfo.CurrentCulture), 30-"Positions:".Length);
      text.Append(e.Account.Positions.Count.ToString(CultureInfo.CurrentCulture) + CRLF);

      // Orders are copied to an array and counted from the copy. An order counts as open unless it
      // is Cancelled, Filled, PendingCancel or Rejected.
      Order[] orders = new Order[e.Account.Orders.Count];
      e.Account.Orders.CopyTo(orders, 0);
      for(int i = 0; i < orders.GetLength(0); i++) 
      {
        if(orders[i].OrderState.Id != OrderStateId.Cancelled && orders[i].OrderState.Id != OrderStateId.Filled
          && orders[i].OrderState.Id != OrderStateId.PendingCancel && orders[i].OrderState.Id != OrderStateId.Rejected) 
        {
          working++;
        }
      }

      text.Append("Open Orders:");
      text.Append(Convert.ToChar(" ", CultureInfo.CurrentCulture), 30-"Open Orders:".Length);
      text.Append(working.ToString(CultureInfo.CurrentCulture) + CRLF);

      text.Append("Cash:");
      text.Append(Convert.ToChar(" ", CultureInfo.CurrentCulture), 30-"Cash:".Length);
      // Each account item is looked up by its type. When the type is not defined, 0 is printed
      // after the currency sign. Values use StringBuilder's default formatting, not the "#,###" or
      // "N" formats used above.
      type = AccountItemType.All[AccountItemTypeId.CashBalance];
      text.Append(currency.Sign);
      text.Append(type != null ? e.Account.GetItem(type, currency).Value : 0);
      text.Append(CRLF);

      text.Append("Buying Power:");
      text.Append(Convert.ToChar(" ", CultureInfo.CurrentCulture), 30-"Buying Power:".Length);
      type = AccountItemType.All[AccountItemTypeId.BuyingPower];
      text.Append(currency.Sign);
      text.Append(type != null ? e.Account.GetItem(type, currency).Value : 0);
      text.Append(CRLF);

      text.Append("Net Liquidation:");
      text.Append(Convert.ToChar(" ", CultureInfo.CurrentCulture), 30-"Net Liquidation:".Length);
      type = AccountItemType.All[AccountItemTypeId.NetLiquidation];
      text.Append(currency.Sign);
      text.Append(type != null ? e.Account.GetItem(type, currency).Value : 0);
      text.Append(CRLF);

      text.Append("Initial Margin:");
      text.Append(Convert.ToChar(" ", CultureInfo.CurrentCulture), 30-"Initial Margin:".Length);
      type = AccountItemType.All[AccountItemTypeId.InitialMargin];
      text.Append(currency.Sign);
      text.Append(type != null ? e.Account.GetItem(type, currency).Value : 0);
      text.Append(CRLF);

      text.Append("Initial Margin Overnight:");
      text.Append(Convert.ToChar(" ", CultureInfo.CurrentCulture), 30-"Initial Margin Overnight:".Length);
      type = AccountItemType.All[AccountItemTypeId.InitialMarginOvernight];
      text.Append(currency.Sign);
      text.Append(type != null ? e.Account.GetItem(type, currency).Value : 0);
      text.Append(CRLF);

      text.Append("Maintenance Margin:");
      text.Append(Convert.ToChar(" ", CultureInfo.CurrentCulture), 30-"Maintenance Margin:".Length);
      type = AccountItemType.All[AccountItemTypeId.MaintenanceMargin];
      text.Append(currency.Sign);
      text.Append(type != null ? e.Account.GetItem(type, currency).Value : 0);
      text.Append(CRLF);

      text.Append("Maintenance Margin Overnight:");
      text.Append(Convert.ToChar(" ", CultureInfo.CurrentCulture), 30-"Maintenance Margin Overnight:".Length);
      type = AccountItemType.All[AccountItemTypeId.MaintenanceMarginOvernight];
      text.Append(currency.Sign);
      text.Append(type != null ? e.Account.GetItem(type, currency).Value : 0);
      text.Append(CRLF);

      text.Append("Realized Profit/Loss:");
      text.Append(Convert.ToChar(" ", CultureInfo.CurrentCulture), 30-"Realized Profit/Loss:".Length);
      type = AccountItemType.All[AccountItemTypeId.RealizedProfitLoss];
      text.Append(currency.Sign);
      text.Append(type != null ? e.Account.GetItem(type, currency).Value : 0);
      text.Append(CRLF);

      // The closing rule uses Math.Min(80, 90), so it is 80 dashes where the section rules are 60.
      text.Append(Convert.ToChar("-", CultureInfo.CurrentCulture), Math.Min(80, 90));

      // SendExecutionReports is checked again after the pause and composition, and the e-mail is
      // queued only when a matching order was found above.
      if(Globals.Settings.SendExecutionReports && order != null)
      {
        lock(messages) 
        {		
          messages.Enqueue(new Email(subject, text.ToString(), new OrderParser(order),
            EmailCode.Execution)); 
        }
      }
    }

    /// <summary>
    /// Runs on a thread-pool thread. Any state other than Accepted, Rejected or Cancelled returns
    /// before the table is built.
    /// </summary>
    private void SendOrderStatusReport(object OrderStatus) 
    {
      OrderStatusEventArgs e = (OrderStatusEventArgs)OrderStatus;

      // OrderStatus //
      StringBuilder message = new StringBuilder();
      string CRLF = "\r\n";
      string subject = "PelneRio Order Report";

      // order accepted, rejected, or canceled //
      if(e.OrderState.Id == OrderStateId.Accepted) 
      {
        message.Append("\n" + "This order has been accepted by the broker." + "\n" + CRLF);
      } 
      else if (e.OrderState.Id == OrderStateId.Rejected) 
      {
        message.Append("\n" + "This order has been rejected by the broker." + "\n" + CRLF);
      } 
      else if (e.OrderState.Id == OrderStateId.Cancelled) 
      {
        message.Append("\n" + "This order has been cancelled." + "\n" + CRLF);
      }
      else
      {
        return;
      }

      // Math.Min(60, 45) is 45, so this table uses the same 45-dash rules and column-15 padding as
      // the confirmation e-mail.
      message.Append(Convert.ToChar("-", CultureInfo.CurrentCulture), Math.Min(60, 45));
      message.Append(CRLF + "Time:");
      message.Append(Convert.ToChar(" ", CultureInfo.CurrentCulture), 15-"Time:".Length);
      message.Append(e.Time.ToString(CultureInfo.CurrentCulture) + CRLF);

      message.Append("Broker:");
      message.Append(Convert.ToChar(" ", CultureInfo.CurrentCulture), 15-"Broker:".Length);
      message.Append(e.Order.Account.Connection.Options.Provider.Name + CRLF);

      message.Append("Account:");
      message.Append(Convert.ToChar(" ", CultureInfo.CurrentCulture), 15-"Account:".Length);
      message.Append(e.Order.Account.Name + CRLF);

      message.Append("TB Order:");
      message.Append(Convert.ToChar(" ", CultureInfo.CurrentCulture), 15-"TB Order:".Length);
      message.Append(e.Order.Token + CRLF);

      message.Append("Action:");
      message.Append(Convert.ToChar(" ", CultureInfo.CurrentCulture), 15-"Action:".Length);
      message.Append(Globals.FirstCharUpperCase(e.Order.Action.Name) + CRLF);

      message.Append("Quantity:");
      message.Append(Convert.ToChar(" ", CultureInfo.CurrentCulture), 15-"Quantity:".Length);
      message.Append(e.Quantity.ToString("#,###", CultureInfo.CurrentCulture) + CRLF);

      message.Append("Symbol:");
      message.Append(Convert.ToChar(" ", CultureInfo.CurrentCulture), 15-"Symbol:".Length);
      message.Append(e.Order.Symbol.FullName + CRLF);

      message.Append("Exchange:");
      message.Append(Convert.ToChar(" ", CultureInfo.CurrentCulture), 15-"Exchange:".Length);
      message.Append(e.Order.Symbol.Exchange.Name + CRLF);

      message.Append("Order Type:");
      message.Append(Convert.ToChar(" ", CultureInfo.CurrentCulture), 15-"Order Type:".Length);
      message.Append(Globals.FirstCharUpperCase(e.Order.OrderType.Name) + CRLF);

      // append limit and stop price, depending on order type //
      switch(e.Order.OrderType.Id) 
      {
        case OrderTypeId.Limit:
          message.Append("Limit:");
          message.Append(Convert.ToChar(" ", CultureInfo.CurrentCulture), 15-"Limit:".Length);
          // Prices come from the event args, not the order, and use "#,###", so a limit of 1234.56
          // prints as 1,235 under an en-US culture.
          message.Append(e.LimitPrice.ToString("#,###", CultureInfo.CurrentCulture) + CRLF);
          break;
        case OrderTypeId.Stop:
          message.Append("Stop:");
          message.Append(Convert.ToChar(" ", CultureInfo.CurrentCulture), 15-"Stop:".Length);
          message.Append(e.StopPrice.ToString("#,###", CultureInfo.CurrentCulture) + CRLF);
          break;
        case OrderTypeId.StopLimit:
          message.Append("Stop:");
          message.Append(Convert.ToChar(" ", CultureInfo.CurrentCulture), 15-"Stop:".Length);
          message.Append(e.StopPrice.ToString("#,###", CultureInfo.CurrentCulture) + CRLF);

          message.Append("Limit:");
          message.Append(Convert.ToChar(" ", CultureInfo.CurrentCulture), 15-"Limit:".Length);
          message.Append(e.LimitPrice.ToString("#,###", CultureInfo.CurrentCulture) + CRLF);
          break;
      }

      // The System line shows the system name from the order's custom text, such as the CancelAll
      // or CloseAll tags set by SendOrder.
      XmlText xml = new XmlText(e.Order.CustomText);
      if(xml.SystemName.Length > 0) 
      {
        message.Append("System:");
        message.Append(Convert.ToChar(" ", CultureInfo.CurrentCulture), 15-"System:".Length);
        message.Append(xml.SystemName + CRLF);
      }

      if(e.OrderId.Length > 0) 
      {
        message.Append("Order Id:");
        message.Append(Convert.ToChar(" ", CultureInfo.CurrentCulture), 15-"Order Id:".Length);
        message.Append(e.OrderId + CRLF);
      }

      message.Append(Convert.ToChar("-", CultureInfo.CurrentCulture), Math.Min(60, 45));  

      // queue email for sending //
      if (Globals.Settings.SendOrderReports) 
      {
        // SendOrderReports was already required in Account_OrderStatus; this second check uses its
        // value at the moment the report is finished.
        lock (messages) 
        {
          messages.Enqueue(new Email(subject, message.ToString(), new OrderParser(e.Order),
            EmailCode.OrderStatus)); 
        }
      }
    }

  }
}
