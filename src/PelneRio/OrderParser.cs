using System;
using System.Xml;
using System.Diagnostics;
using System.Globalization;
using TradeMagic.Cbi;

namespace PelneRio
{
  /// <summary>
  /// One order held as strings, parsed either from a comma-separated line or from an Order; an
  /// empty token marks an invalid order.
  /// </summary>
  public class OrderParser
  {
    private DateTime timeStamp = new DateTime();
    private string commandType = string.Empty;
    private string account = string.Empty;
    private string exchange = string.Empty;
    private string timeInForce = string.Empty;
    private string actionType = string.Empty;
    private string orderType = string.Empty;
    private string symbol = string.Empty;
    private string oca = string.Empty;
    private string qty = string.Empty;
    private string stop = string.Empty;
    private string limit = string.Empty;
    private string system = string.Empty;
    private string orderId = string.Empty;
    private string commentary = string.Empty;
    private string token = string.Empty;

    /// <summary>
    /// Parser constructor
    /// </summary>
    /// <param name="line">A comma-delimited line from an order file.</param>
    public OrderParser(string line)
    {
      // An empty line leaves the token empty, so ToString returns an empty string.
      if (line.Length < 1)
        return;

      // Gives tokens such as "TB42017"; they are formed the same way in both constructors.
      token = "TB" + Globals.Tokenizer.Next(1000000).ToString(CultureInfo.InvariantCulture);
      timeStamp = DateTime.Now;

      // There is no quoting, so a field cannot hold a comma; empty fields keep their position, and
      // missing trailing fields stay empty.
      string[] fields = line.Split(Convert.ToChar(",", CultureInfo.InvariantCulture));

      // scan fields for keywords and properties
      int fieldNumber = 0;
      foreach (string field in fields)
      {
        fieldNumber++;
        // Fields are positional: command, account, symbol, exchange, action, quantity, order type,
        // stop, limit, time in force, order ID, system, OCA; any more are only logged above log
        // level 1.
        switch (fieldNumber)
        {
          case 1:
            // Names are upper-cased with the invariant culture so that checks like "STOP" do not
            // depend on the locale; quantity, prices, system and OCA keep their case.
            commandType = field.Trim().ToUpper(CultureInfo.InvariantCulture);
            break;

          case 2:
            account = field.Trim().ToUpper(CultureInfo.InvariantCulture);
            break;

          case 3:
            symbol = field.Trim().ToUpper(CultureInfo.InvariantCulture);
            break;

          case 4:
            exchange = field.Trim().ToUpper(CultureInfo.InvariantCulture);
            break;

          case 5:
            actionType = field.Trim().ToUpper(CultureInfo.InvariantCulture);
            break;

          case 6:
            qty = field.Trim();
            break;

          case 7:
            orderType = field.Trim().ToUpper(CultureInfo.InvariantCulture);
            break;

          case 8:
            stop = field.Trim();
            break;

          case 9:
            limit = field.Trim();
            break;

          case 10:
            timeInForce = field.Trim().ToUpper(CultureInfo.InvariantCulture);
            break;

          case 11:
            orderId = field.Trim().ToUpper(CultureInfo.InvariantCulture);
            break;

          case 12:
            // NUL characters are removed before trimming.
            system = field.Replace("\0", string.Empty).Trim();
            break;

          case 13:
            oca = field.Trim();
            break;

          default:
            if (Globals.Settings.LogLevel > 1)
              Trace.WriteLine("Unknown parameter in OrderParser: " + field);
            break;
        }
      }
    }


    /// <summary>
    /// Reverse parser constructor
    /// </summary>
    /// <param name="order"></param>
    public OrderParser(Order order)
    {
      // A null order leaves every field, the token included, empty.
      if (order==null)
        return;

      XmlText customText = new XmlText(order.CustomText);

      token = "TB" + Globals.Tokenizer.Next(1000000).ToString(CultureInfo.InvariantCulture);
      // An order built from an Order has no command.
      commandType = string.Empty;
      account = order.Account.Name.ToUpper(CultureInfo.InvariantCulture);
      symbol = order.Symbol.FullName.ToUpper(CultureInfo.InvariantCulture);
      exchange = order.Symbol.Exchange.Name.ToUpper(CultureInfo.InvariantCulture);
      actionType = order.Action.Name.ToUpper(CultureInfo.InvariantCulture);
      qty = order.Quantity.ToString(CultureInfo.InvariantCulture);
      orderType = order.OrderType.Name.ToUpper(CultureInfo.InvariantCulture);
      // Invariant formatting always uses "." as the decimal separator.
      stop = order.StopPrice.ToString(CultureInfo.InvariantCulture);
      limit = order.LimitPrice.ToString(CultureInfo.InvariantCulture);
      timeInForce = order.TimeInForce.Name.ToUpper(CultureInfo.InvariantCulture);
      oca = order.OcaGroup;
      system = customText.SystemName;
      commentary = customText.Commentary;
      orderId = order.OrderId.ToUpper(CultureInfo.InvariantCulture);
      timeStamp = order.Time;
    }

    /// <summary>
    /// Get Command
    /// </summary>
    public string CommandType { get { return commandType; } }


    /// <summary>
    /// Get account
    /// </summary>
    public string Account { get { return account; } }


    /// <summary>
    /// Get symbol
    /// </summary>
    public string Symbol { get { return symbol; } }

    /// <summary>
    /// Get action type
    /// </summary>
    public string ActionType { get { return actionType; } }


    /// <summary>
    /// get order type
    /// </summary>
    public string OrderType { get { return orderType; } }


    /// <summary>
    /// Get order ID
    /// </summary>
    public string OrderId { get { return orderId; } }


    /// <summary>
    /// Get order quantity
    /// </summary>
    public string Qty	{	get { return qty;	}	}


    /// <summary>
    /// Get exchange
    /// </summary>
    public string Exchange{	get	{ return exchange;	} }


    /// <summary>
    /// Get then order's Stop price as a formatted string.
    /// </summary>
    public string Stop			{	get { return stop;	}	}


    /// <summary>
    /// Get the order's Limit price as a formatted string
    /// </summary>
    public string Limit			{	get { return limit;	}	}


    /// <summary>
    /// Get the order's time-in-force
    /// </summary>
    public string TimeInForce	{	get { return timeInForce; } }


    /// <summary>
    /// Get the order's OCA group
    /// </summary>
    public string Oca			  {	get { return oca;	}	}


    /// <summary>
    /// Get the order's system name
    /// </summary>
    public string System	{	get { return system; }	}


    /// <summary>
    /// Get/set the order timestamp
    /// </summary>
    public DateTime TimeStamp
    {
      get { return timeStamp; }
      set { timeStamp = value; }
    }


    /// <summary>
    /// Get/set the unique token
    /// </summary>
    public string Token
    {
      get { return token; }
      set { token = value;  }
    }


    /// <summary>
    /// Gets/set the order's commentary
    /// </summary>
    public string Commentary
    {
      get { return commentary; }
      set { commentary = value; }
    }


    /// <summary>
    /// Make a string representation of the parsed PelneRio order properties.
    /// </summary>
    /// <returns></returns>
    public override string ToString()
    {
      // invalid order, just return nothing
      if (token.Length == 0)
        return string.Empty;

      // pretty string format
      string separator = " ";
      // 14 is only a starting capacity; the builder grows as needed.
      global::System.Text.StringBuilder line = new global::System.Text.StringBuilder(14);
      line.Append("TB Order " + token + separator);
      line.Append(account + separator);
      line.Append(commandType + separator);
      line.Append(actionType + separator);
      line.Append(qty + separator);
      line.Append(symbol + separator);

      // A "DEFAULT" exchange is left out but its separator stays, so two spaces appear after the
      // symbol.
      if (exchange != "DEFAULT")
        line.Append(exchange + separator);
      else
        line.Append(separator);

      line.Append(orderType + separator);

      // Only the prices the order type uses are printed, stop before limit; this relies on the
      // upper-cased type names.
      if (orderType == "STOP")
        line.Append(stop + separator);
      else if (orderType == "LIMIT")
        line.Append(limit + separator);
      else if (orderType == "STOP LIMIT")
      {
        line.Append(stop + separator);
        line.Append(limit + separator);
      }

      // E.g. "TB Order TB123 ACC PLACE BUY 100 MSFT  LIMIT 25.5 DAY" for a limit order on the
      // default exchange.
      line.Append(timeInForce);

      // include extra fields only if used in command line
      if (orderId.Length > 0)
        line.Append(",  OrderId: " + orderId);

      if (system.Length > 0)
        line.Append(",  System: " + system + separator);

      if (oca.Length > 0)
        line.Append(",  OCA: " + oca + separator);

      return line.ToString();
    }
  }
}
