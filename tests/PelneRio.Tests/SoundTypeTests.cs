/*
 * Checks that SoundType.All copies into an array of its Count and keeps the New entry.
 */
using Xunit;

namespace PelneRio.Tests
{
	public class SoundTypeTests
	{
		[Fact]
		public void AllSoundTypesCopyIntoAnArray()
		{
			SoundType[] types = new SoundType[SoundType.All.Count];
			SoundType.All.CopyTo(types, 0);

			Assert.Contains(SoundType.All[SoundTypeId.New], types);
		}
	}
}
