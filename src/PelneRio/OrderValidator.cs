/*
 * Checks a parsed order against a live connection and turns each of its text fields into the
 * matching connection object or number. The constructor runs every check in a fixed order and
 * stops at the first failure, leaving its text in errorMessage. Validate then acts on the stored
 * results: it finds an existing order for Cancel and Change, or creates one for Place and
 * SendOnClose. Callers build the validator, call Validate, and then read ErrorMessage and Order.
 * ToString and the properties expose the resolved values.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Xml;
using TradeMagic.Cbi;

namespace PelneRio
{
  /// <summary>
  /// One instance handles one OrderParser. Checks run only in the constructor, so a new validator
  /// is needed to re-check an order.
  /// </summary>
  public class OrderValidator
  {
    /// <summary>
    /// Kept so Validate can reuse the parser's Token and ToString when it creates an order.
    /// </summary>
    private OrderParser orderParser = null;
    /// <summary>
    /// Stays null until Validate finds or creates an order.
    /// </summary>
    private Order newOrder = null;
    /// <summary>
    /// These resolved objects stay null until their own check passes. Later checks, Validate and
    /// ToString dereference them.
    /// </summary>
    private TradeMagic.Cbi.Account account = null;
    private TimeInForce timeInForce = null;
    private ActionType actionType = null;
    private OrderType orderType = null;
    private Symbol symbol = null;
    private Exchange exchange = null;
    private CommandType commandType = null;
    private string orderId = string.Empty;
    private string oca = string.Empty;
    private string system = string.Empty;
    private string commentary = string.Empty;
    /// <summary>
    /// An empty value means every check so far has passed. Each check returns right after setting
    /// it, so only the first failure is kept.
    /// </summary>
    private string errorMessage = string.Empty;
    /// <summary>
    /// An empty stop or limit field leaves the value at 0.
    /// </summary>
    private int qty = 0;
    private double stop = 0;
    private double limit = 0;
    

    /// <summary>
    /// Order validation constructor
    /// </summary>
    /// <param name="order">OrderParser object</param>
    /// <param name="connection">Live connection to Trade Magic</param>
    public OrderValidator(OrderParser order, TradeMagic.Cbi.Connection connection)
    {
      // Stored before any check, so the OrderParser property still returns the input when the
      // connection checks fail.
      orderParser = order;

      // bug check
      if (connection == null)
      {
        errorMessage = "Missing Connection";
        return;
      }

      // make sure socket is still alive and kicking
      if (connection.ConnectionStatusId != ConnectionStatusId.Connected)
      {
        errorMessage = "Not Connected";
        return;
      }

      // filter-out orders from the past
      TimeSpan age = DateTime.Now.Subtract(order.TimeStamp);
      // One minute is added before rounding, and Math.Round rounds halves to even. For example, an
      // order 2.3 minutes old gives 3.3, which rounds to 3. An order 2.6 minutes old gives 3.6,
      // which rounds to 4 and is rejected when IgnoreInterval is 3.
      double minutes = Math.Round(age.TotalMinutes + 1, 0);
      if (Globals.Settings.IgnoreOldOrders == true && minutes > Globals.Settings.IgnoreInterval)
      {
        errorMessage = "Order " + order.Token + " is too old (" + minutes.ToString(CultureInfo.CurrentCulture) + " minutes).";
        return;
      }

      // validate account
      if (order.Account.Length == 0)
      {
        errorMessage = "Missing Account";
        return;
      }
      // The comparison ignores case. The loop does not break, so if several account names match,
      // the last one wins.
      foreach (TradeMagic.Cbi.Account key in connection.Accounts)
        if (string.Compare(key.Name, order.Account, true, CultureInfo.InvariantCulture) == 0)
          account = key;

      if (account == null)
      {
        errorMessage = "Invalid Account";
        return;
      }

      // validate command (string for changes/cancels)
      orderId = order.OrderId;
      if (order.CommandType.Length == 0)
      {
        errorMessage = "Missing CommandType";
        return;
      }
      // Command names come from the global CommandType.All list, not from the connection.
      foreach (CommandType key in CommandType.All.Values)
        if (string.Compare(key.Name, order.CommandType, true, CultureInfo.InvariantCulture) == 0)
          commandType = key;

      // check for DTC that can't do cancel/replace
      if (commandType == null ||
        commandType.Id == CommandTypeId.None ||
        (commandType.Id == CommandTypeId.Change && TradeMagic.Cbi.FeatureType.All[FeatureTypeId.CancelReplace] == null))
      {
        // Rejects an unknown name, the None command, and Change when the global feature list has
        // no CancelReplace entry.
        errorMessage = "Invalid CommandType";
        return;
      }

      // validate orderId
      if (commandType.Id == CommandTypeId.Cancel)
      {
        // Cancel needs only the account and an orderId. This branch returns either way and skips
        // every later check, so exchange, symbol and the rest stay null.
        if (orderId.Length == 0)
          errorMessage = "Missing OrderId";
        
        return;
      }

      // bypass everything else
      if (commandType.Id == CommandTypeId.CloseAll ||
        commandType.Id == CommandTypeId.CancelAll)
        return;


      // validate exchange (integer for changes/cancels)
      if (order.Exchange.Length == 0)
      {
        errorMessage = "Missing Exchange";
        return;
      }
      // The resolved exchange is needed later, because its name becomes part of the symbol lookup.
      foreach (Exchange key in connection.Exchanges.Values)
        if (string.Compare(key.Name, order.Exchange, true, CultureInfo.InvariantCulture) == 0)
          exchange = key;

      if (exchange == null)
      {
        errorMessage = "Invalid Exchange";
        return;
      }

      // validate actionType
      if (order.ActionType.Length == 0)
      {
        errorMessage = "Missing ActionType";
        return;
      }
      // Make sure actiontype is enabled
      foreach (TradeMagic.Cbi.ActionType key in connection.ActionTypes.Values)
        if (string.Compare(key.Name, order.ActionType, true, CultureInfo.InvariantCulture) == 0 &&
          connection.ActionTypes[key.Id] != null)
          actionType = key;

      // actionType is set only when the name matches and the connection's ActionTypes holds an
      // entry for that Id.
      if (actionType == null)
      {
        errorMessage = "Invalid ActionType";
        return;
      }

      // validate quantity
      if (order.Qty.Length == 0)
        qty = 0;
      else if (!int.TryParse(order.Qty, NumberStyles.Integer, CultureInfo.InvariantCulture, out qty))
        qty = 0;
      // An empty, non-integer, zero or negative quantity all end here. For example, "2.5" fails
      // the integer parse, becomes 0, and is rejected.
      if (qty <= 0)
      {
        errorMessage = "Invalid Quantity";
        return;
      }

      // validate order type
      if (order.OrderType.Length == 0)
      {
        errorMessage = "Missing OrderType";
        return;
      }
      // Order type names must match one of the connection's order types.
      foreach (TradeMagic.Cbi.OrderType key in connection.OrderTypes.Values)
        if (string.Compare(key.Name, order.OrderType, true, CultureInfo.InvariantCulture) == 0)
          orderType = key;

      if (orderType == null)
      {
        errorMessage = "Invalid OrderType";
        return;
      }

      // validate stop
      if (order.Stop.Length == 0)
        stop = 0;
      else if (!double.TryParse(order.Stop, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out stop))
      {
        // Only non-empty text that fails to parse is an error. Parsing uses the invariant culture,
        // so the decimal mark is '.'.
        errorMessage = "Invalid Stop";
        return;
      }

      // check that we have a stop if it's needed
      if (orderType.Id == OrderTypeId.Stop || orderType.Id == OrderTypeId.StopLimit)
      {
        // A positive stop is required only for Stop and StopLimit. Other order types pass with 0.
        if (stop <= 0)
        {
          errorMessage = "Missing Stop";
          return;
        }
      }


      // validate limit
      if (order.Limit.Length == 0)
        limit = 0;
      else if (!double.TryParse(order.Limit, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out limit))
      {
        errorMessage = "Invalid Limit";
        return;
      }

      // check that we have a limit if it's needed
      if (orderType.Id == OrderTypeId.Limit || orderType.Id == OrderTypeId.StopLimit)
      {
        // A positive limit is required only for Limit and StopLimit.
        if (limit <= 0)
        {
          errorMessage = "Missing Limit";
          return;
        }
      }


      // validate time-in-force
      if (order.TimeInForce.Length == 0)
      {
        errorMessage = "Missing TimeInForce";
        return;
      }
      // Like the action type, the time-in-force must match by name and have an entry in the
      // connection's TimeInForce for its Id.
      foreach (TimeInForce key in connection.TimeInForce.Values)
        if (string.Compare(key.Name, order.TimeInForce, true, CultureInfo.InvariantCulture) == 0 &&
          connection.TimeInForce[key.Id] != null)
          timeInForce = key;

      if (timeInForce == null)
      {
        errorMessage = "Invalid TimeInForce";
        return;
      }


      // validate OCA group {any string}
      oca = order.Oca;


      // validate system name {any string}
      system = order.System;


      // validate comment string (freeform)
      commentary = order.Commentary;


      // lookup symbol (overkill check on symbol early in parser)
      try
      {
        if (order.Symbol.Length == 0)
        {
          errorMessage = "Missing Symbol";
          return;
        }
        // The lookup name is the symbol, a space, and the exchange name. For example, symbol "ABC"
        // on exchange "XYZ" is looked up as "ABC XYZ".
        if (errorMessage.Length == 0)
        {
          symbol = connection.GetSymbolByName(order.Symbol + " " + exchange.Name);
          if (symbol == null)
          {
            errorMessage = "Invalid Symbol";
            return;
          }
        }
      }
      catch (Exception ex)
      {
        // Any exception from the lookup becomes the error, prefixed so its source is visible.
        errorMessage = "OrderValidator.Symbol: " + ex.Message;
        return;
      }

      // duplicate order filter
      if (Globals.Settings.IgnoreDuplicateOrders==true)
      {
        // When Collective2 is enabled, a token match alone marks a duplicate. Otherwise the loop
        // below compares order contents.
        if (Globals.Settings.Collective2Enabled == true && account.Orders.FindByToken(order.Token) != null)
        {
          // an order with this token already exists, so it's a duplicate
          errorMessage = "Duplicate OrderId#" + order.OrderId + " rejected: similar order already exists (Order#" + order.Token + ").";
          return;
        }
        else
        {
          // Holds the collection's lock while iterating, so other code that locks the same object
          // waits until the scan ends.
          lock (account.Orders)
          {
            foreach (Order o in account.Orders)
            {
              // Only orders in these six states count as duplicates. Filled, cancelled or expired
              // orders never block a new one.
              if (o.OrderState.Id == OrderStateId.Accepted ||
                o.OrderState.Id == OrderStateId.Initialized ||
                o.OrderState.Id == OrderStateId.PartFilled ||
                o.OrderState.Id == OrderStateId.PendingChange ||
                o.OrderState.Id == OrderStateId.PendingSubmit ||
                o.OrderState.Id == OrderStateId.Working)
                // searching only pre-filled orders (not filled, done for day, expired, etc) that
                // use the same account, symbol, OCA group and 'TB.name' tag
              {
                XmlText customText = new XmlText(o.CustomText);
                // All ten fields must match exactly, with prices compared as doubles using ==. The
                // system name is read back from the XmlText stored in CustomText, the same form
                // Validate writes.
                if (o.Symbol == symbol &&
                  o.Account == account &&
                  o.Action == actionType &&
                  customText.SystemName == system &&
                  o.LimitPrice == limit &&
                  o.StopPrice == stop &&
                  o.OcaGroup == oca &&
                  o.OrderType == orderType &&
                  o.Quantity == qty &&
                  o.TimeInForce == timeInForce)
                {
                  errorMessage = "Duplicate OrderId#" + order.OrderId + " rejected: similar order already exists (Order#" + o.Token + ").";
                  return;
                }
              }
            }
          }
        }
      }
    }


    /// <summary>
    /// Validate the order parameters, try to create the base TradeMagic Order object.
    /// </summary>
    public Order Validate()
    {
      // Any recorded error makes Validate return null. This check also guards the commandType
      // dereference below, since commandType can be null after an early failure.
      if (errorMessage.Length > 0)
        return null;

      // CloseAll and CancelAll match no case here, so they return null with an empty ErrorMessage.
      switch (commandType.Id)
      {
        // Cancel
        case CommandTypeId.Cancel:
          // Cancel only looks up the existing order and returns it. Nothing here cancels it.
          newOrder = account.Orders.FindByOrderId(orderId);
          if (newOrder == null)
            errorMessage = "Order Not Found";
          break;

        // Place
        case CommandTypeId.Place:
        case CommandTypeId.SendOnClose:
          if (Globals.Settings.LogLevel > 2)
            Trace.WriteLine("Creating " + orderParser.ToString());

            // The limit is passed before the stop. The parser's token is attached, which is what
            // FindByToken matches on a later duplicate check. The order starts in the Initialized
            // state taken from the symbol's connection.
            newOrder = account.CreateOrder(
              symbol,
              actionType.Id,
              orderType.Id,
              timeInForce.Id,
              qty,
              limit,
              stop,
              orderParser.Token,
              symbol.Connection.OrderStates[OrderStateId.Initialized],
              orderId,
              oca,
              null,
              null);

            if (newOrder == null)
              errorMessage = "Invalid Order";
            else
            {
              // System name and commentary are packed into CustomText, where the duplicate filter
              // reads them back.
              XmlText customText = new XmlText(system, commentary);
              newOrder.CustomText = customText.ToString();
            }
          break;

        // Cancel/Replace
        case CommandTypeId.Change:
          // Change updates only quantity, limit, stop and CustomText on the existing order.
          // Action, order type, time-in-force and OCA stay as they were.
          newOrder = account.Orders.FindByOrderId(orderId);
          if (newOrder != null)
          {
            XmlText customText = new XmlText(system, commentary);
            newOrder.Quantity = qty;
            newOrder.LimitPrice = limit;
            newOrder.StopPrice = stop;
            newOrder.CustomText = customText.ToString();
          }
          else
            errorMessage = "Order Not Found";

          break;

      }
      // The order is also kept in newOrder for the Order property.
      return newOrder;
    }

    /// <summary>
    /// Values for checks that were never reached stay null, empty or 0.
    /// </summary>
    public TradeMagic.Cbi.Order Order { get { return newOrder; } }
    public string ErrorMessage { get { return errorMessage; } }
    public TradeMagic.Cbi.Account Account { get { return account; } }
    public CommandType CommandType { get { return commandType;  } }
    public TradeMagic.Cbi.Symbol Symbol { get { return symbol; } }
    public TradeMagic.Cbi.ActionType Action { get { return actionType; } }
    public TradeMagic.Cbi.OrderType OrderType { get { return orderType; } }
    public int Qty { get { return qty; } }
    public string OrderId { get { return orderId; } }
    public double Stop { get { return stop; } }
    public double Limit { get { return limit; } }
    public TradeMagic.Cbi.TimeInForce TimeInForce { get { return timeInForce; } }
    public string Oca { get { return oca; } }
    public string System { get { return system; } }
    public string Commentary { get {  return commentary; } }

    /// <summary>
    /// Make a pretty string of the validated properties
    /// </summary>
    /// <returns></returns>
    public override string ToString()
    {
      // bogus data, just return empty
      if (errorMessage.Length > 0)
        return string.Empty;

      // kick out a pretty string view
      string separator = " ";
      // 13 is only the starting capacity of the builder.
      global::System.Text.StringBuilder line = new global::System.Text.StringBuilder(13);

      // For Cancel, CloseAll and CancelAll the exchange, action and other objects are null. The
      // build then throws partway, after account and command. For example, a Cancel yields "ACCT
      // Cancel , OrderId: X".
      try
      {
        line.Append(account.Name + separator);
        line.Append(commandType.Name + separator);
        line.Append(actionType.Name.ToUpper(CultureInfo.CurrentCulture) + separator);
        line.Append(qty.ToString(CultureInfo.CurrentCulture) + separator);
        // No separator follows the symbol, because the exchange branch below supplies the spacing.
        line.Append(symbol.FullName.ToUpper(CultureInfo.CurrentCulture));

        // The default exchange is left out of the text.
        if (exchange.Id != ExchangeId.DefaultExchange)
          line.Append(" on " + exchange.Name + separator);
        else
          line.Append(separator);

        line.Append(orderType.Name + separator);

        // Stop and limit are printed with the current culture, while parsing used the invariant
        // one.
        if (orderType.Id == OrderTypeId.Stop || orderType.Id == OrderTypeId.StopLimit)
          line.Append(stop.ToString(CultureInfo.CurrentCulture) + separator);

        if (orderType.Id == OrderTypeId.Limit || orderType.Id == OrderTypeId.StopLimit)
          line.Append(limit.ToString(CultureInfo.CurrentCulture) + separator);

        line.Append(timeInForce.Name);
      }
      catch (NullReferenceException ex)
      {
        // The exception is logged only above log level 2. Otherwise the partial text is returned
        // silently.
        if (Globals.Settings.LogLevel > 2)
          Trace.WriteLine("OrderValidator.ToString error: " + ex.Message);
      }
      finally
      {
        // include extra fields only if used in command line
        if (oca.Length > 0)
          line.Append(",  OCA: " + oca + separator);

        // These fields are plain strings set before the symbol lookup, so the finally block can
        // append them even after a failed build.
        if (system.Length > 0)
          line.Append(",  System: " + system + separator);

        if (orderId.Length > 0)
          line.Append(",  OrderId: " + orderId);
      }

      return line.ToString();
    }

    /// <summary>
    /// Get the parsed order this validator was built from
    /// </summary>
    /// <returns></returns>
    public OrderParser OrderParser { get { return orderParser;  } }
  }
}
