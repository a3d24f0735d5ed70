/*
 * Checks that Compress round-trips files: each input is packed, exploded back, and compared byte
 * for byte. TotalBytes must equal the input length, including for an empty file.
 */
using System;
using System.IO;
using Xunit;

namespace LinearProjector.Tests
{
	public class CompressTests
	{
		[Fact]
		public void RoundTripGivesBackTheSameBytes()
		{
			Random random = new Random(7);
			byte[] skewed = new byte[5000];
			for (int i=0; i<skewed.Length; i++)
				skewed[i] = (byte)(random.Next(16) * random.Next(16));
			string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
			Directory.CreateDirectory(dir);
			try
			{
				foreach (byte[] data in new byte[][] { new byte[0], new byte[] { 1, 2, 3, 4, 5 }, skewed })
				{
					string original = Path.Combine(dir, "in"), packed = Path.Combine(dir, "packed"), back = Path.Combine(dir, "back");
					File.WriteAllBytes(original, data);
					Compress compress = new Compress(original, packed);
					compress.DoCompress();
					Assert.Equal(data.Length, compress.TotalBytes);
					new Compress(packed, back).DoExplode();
					Assert.Equal(data, File.ReadAllBytes(back));
				}
			}
			finally
			{
				Directory.Delete(dir, true);
			}
		}
	}
}
