using System;
using System.Collections;

namespace PelneRio
{
    ///<summary>
    ///The id of the sound type
    ///</summary>
    public enum SoundTypeId
    {
        ///<summary>
        ///Order is cancelled
        ///</summary>
        Cancelled = 1,
        ///<summary>
        ///Server connects
        ///</summary>
        Connected = 2,
        ///<summary>
        ///Server disconnects
        ///</summary>
        Disconnected = 3,
        ///<summary>
        ///Server reports an Error
        ///</summary>
        Error = 4,
        ///<summary>
        ///Order is executed
        ///</summary>
        Execution = 5,
        ///<summary>
        ///Order is invalid
        ///</summary>
        Invalid = 6,
        ///<summary>
        ///Order is submitted
        ///</summary>
        New = 7
    }
///<summary>
///Sound type
///</summary>
	public sealed class SoundType
	{
		private SoundTypeId id;
		private bool enabled;
		/// <summary>
		/// Starts at construction time, not at a play, until a caller sets Time.
		/// </summary>
		private DateTime time = DateTime.Now;
        private static SoundTypeDictionary all = null;

		/// <summary>
		/// Internal, so only this assembly creates instances; callers reach them through All.
		/// </summary>
		internal SoundType( SoundTypeId id )
		{
			this.id = id;
		}
    ///<summary>
    ///Get a collection of all types
    ///</summary>
        public static SoundTypeDictionary All
        {
            get
            {
                if(all == null)
                {
                    // The dictionary constructor already holds all seven ids, and each Add below
                    // replaces that entry, so the stored objects are the ones made here.
                    all = new SoundTypeDictionary();
                    all.Add(new SoundType(SoundTypeId.Cancelled));
                    all.Add(new SoundType(SoundTypeId.Connected));
                    all.Add(new SoundType(SoundTypeId.Disconnected));
                    all.Add(new SoundType(SoundTypeId.Error));
                    all.Add(new SoundType(SoundTypeId.Execution));
                    all.Add(new SoundType(SoundTypeId.Invalid));
                    all.Add(new SoundType(SoundTypeId.New));
                }
                // Every call returns this same shared instance, so changes to Time or Repeat are
                // seen by all callers.
                return all;
            }
        }

		
        ///<summary>
        ///Get the type id
       ///</summary>
		public SoundTypeId Id
		{
			get
			{
				return this.id;
			}
		}
        ///<summary>
        ///Get the last time this sound was played
        ///</summary>
		public DateTime Time
		{
			get
			{
				return this.time;
			}
			set
			{
				this.time = value;
			}	
		}

        ///<summary>
        ///If this sound should be repeated when played multiple times
        ///</summary>
		public bool Repeat
		{
			get
			{
				// Backed by the enabled field, which is false until set.
				return this.enabled;
			}
			set
			{
				this.enabled = value;
			}	
		}
	}


    ///<summary>
    ///A dictionary of SoundType
    ///</summary>
	public sealed class SoundTypeDictionary : DictionaryBase
	{
        ///<summary>
        ///Constructor
        ///</summary>
		public SoundTypeDictionary()
		{
			// Each id may appear only once here, because Add throws on a duplicate key.
			base.Dictionary.Add(SoundTypeId.Cancelled,new SoundType(SoundTypeId.Cancelled));
			base.Dictionary.Add(SoundTypeId.Connected, new SoundType(SoundTypeId.Connected));
			base.Dictionary.Add(SoundTypeId.Disconnected, new SoundType(SoundTypeId.Disconnected));
			base.Dictionary.Add(SoundTypeId.Error, new SoundType(SoundTypeId.Error));
			base.Dictionary.Add(SoundTypeId.Execution, new SoundType(SoundTypeId.Execution));
			base.Dictionary.Add(SoundTypeId.Invalid, new SoundType(SoundTypeId.Invalid));
			base.Dictionary.Add(SoundTypeId.New, new SoundType(SoundTypeId.New));
		}

		internal void Add(SoundType soundType)
		{
			// Indexer assignment replaces an entry with the same Id instead of throwing.
			base.Dictionary[soundType.Id] = soundType;
		}		
		
        ///<summary>
        ///True if the SoundTypeId exists
        ///</summary>
		public bool Contains(SoundType SoundType)
		{
			// Matches by Id, not by reference, so another SoundType with the same Id counts as
			// present. A null argument throws.
			return base.Dictionary.Contains(SoundType.Id);
		}
		
        ///<summary>
        ///Copy a section of the dictionary
        ///</summary>
		public void CopyTo(SoundType[] array, int index)
		{
			// The array needs room for every entry from index on. Values come in hashtable order,
			// not enum order.
			base.Dictionary.Values.CopyTo(array, index);
		}

		///<summary>
		///Get from the Id
		///</summary>
		public SoundType this[SoundTypeId id]
		{
			get
			{
				// An id with no entry yields null rather than throwing.
				return (SoundType) base.Dictionary[id];
			}
		}
		///<summary>
		///Get all values as a collection
		///</summary>
		public System.Collections.ICollection Values
		{
			get
			{
				return base.Dictionary.Values;
			}
		}
	}
}
