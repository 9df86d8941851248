using System;
using System.Collections;

namespace PelneRio
{
	/// <summary>
	/// Internal commands to issue to PlatformBroker send methods
	/// </summary>
	public enum CommandTypeId
	{
		/// <summary>
		/// no command
		/// </summary>
		None = 1,
		/// <summary>
		/// Broker command to cancel an open order
		/// </summary>
		Cancel = 2,
		/// <summary>
		/// Broker command to modify attributes of an open order
		/// </summary>
		Change = 3,
		/// <summary>
		/// Broker command to submit a new order
		/// </summary>
		Place = 4,
		/// <summary>
		/// Broker command to close the entire position of the given symbol
		/// </summary>
		CloseAll = 5,
		/// <summary>
		/// Broker command to cancel all open orders
		/// </summary>
		CancelAll = 6,
		/// <summary>
		/// Broker command to watch for the given symbol to close, then
		/// send the order
		/// </summary>
		SendOnClose = 7}
	;

	/// <summary>
	/// A command that an order line's first field names
	/// </summary>
	public sealed class CommandType
	{
		private CommandTypeId id;
		/// <summary>
		/// Filled on the first read of All, with one entry for each CommandTypeId value, and reused
		/// after that.
		/// </summary>
		private static CommandTypeDictionary all = null;

		internal CommandType(CommandTypeId id)
		{
			this.id = id;
		}

		/// <summary>
		/// Get a collection of all commands
		/// </summary>
		public static CommandTypeDictionary All
		{
			get
			{
				if(all == null)
				{
					all = new CommandTypeDictionary();
					// Enum.GetValues walks every member, so a member added to CommandTypeId
					// appears in All without other changes.
					foreach(CommandTypeId id in Enum.GetValues(typeof(CommandTypeId)))
					{
						all.Add(new CommandType(id));
					}
				}
				return all;
			}
		}

		/// <summary>
		/// Get the command id
		/// </summary>
		public CommandTypeId Id
		{
			get
			{
				return this.id;
			}
		}

		/// <summary>
		/// Get the command's name, as an order line writes it
		/// </summary>
		public string Name
		{
			get
			{
				// The enum member name, e.g. CloseAll gives "CloseAll"; renaming a member changes
				// this text.
				return this.id.ToString();
			}
		}
	}

	/// <summary>
	/// A dictionary of CommandType
	/// </summary>
	public sealed class CommandTypeDictionary : DictionaryBase
	{
		internal void Add(CommandType commandType)
		{
			// Indexer assignment instead of Add, so a second command with the same id replaces the
			// first rather than throwing.
			base.Dictionary[commandType.Id] = commandType;
		}

		/// <summary>
		/// Get all values as a collection
		/// </summary>
		public ICollection Values
		{
			get
			{
				return base.Dictionary.Values;
			}
		}
	}
}
