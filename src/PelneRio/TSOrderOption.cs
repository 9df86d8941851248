/*
 * Declares a four-member enum whose values count up from zero in declaration order.
 */
namespace PelneRio
{
		public enum TSOrderOption 
		{
			/// <summary>
			/// As zero, None is what an unassigned field of this type holds.
			/// </summary>
			None,
			Filled,
			Active,
			Canceled
		}
}
