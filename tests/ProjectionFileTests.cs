/*
 * Saves a calibrated projection with a generated 40 by 30 image in both file formats. The tests
 * check that reopening restores the scale and every pixel, that a failed save leaves no file
 * behind, and that a truncated file is refused. Each test instance works in its own temporary
 * directory, which Dispose deletes.
 */
using System;
using System.Drawing;
using System.IO;
using Xunit;

namespace LinearProjector.Tests
{
	public class ProjectionFileTests : IDisposable
	{
		private string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

		public ProjectionFileTests()
		{
			Directory.CreateDirectory(dir);
		}

		public void Dispose()
		{
			Directory.Delete(dir, true);
		}

		private string Saved(string name, int filter_index)
		{
			Bitmap image = new Bitmap(40, 30);
			for (int x=0; x<40; x++)
				for (int y=0; y<30; y++)
					image.SetPixel(x, y, Color.FromArgb(x*6, y*8, (x+y)*3));
			Projection p = ProjectionTests.Calibrated(1);
			p.SetImage(image);
			string path = Path.Combine(dir, name);
			p.Save(path, filter_index);
			return path;
		}

		[Theory]
		[InlineData("a.lpf", 1)]
		[InlineData("a.bpf", 2)]
		public void SavedProjectionOpensWithItsScaleAndImage(string name, int filter_index)
		{
			Projection opened = new Projection(Saved(name, filter_index), 1);
			Assert.Equal(0.1/0.02, opened.GetAspectRatioX(), 6);
			Assert.Equal(0.1/0.03, opened.GetAspectRatioY(), 6);
			Bitmap image = (Bitmap)opened.GetImage();
			Assert.Equal(new Size(40, 30), image.Size);
			for (int x=0; x<40; x++)
				for (int y=0; y<30; y++)
					Assert.Equal(Color.FromArgb(x*6, y*8, (x+y)*3).ToArgb(), image.GetPixel(x, y).ToArgb());
		}

		[Fact]
		public void ImageThatCannotBeSavedFailsTheSaveAndLeavesNoFile()
		{
			string path = Saved("a.lpf", 1);
			// This projection has no image, so saving over the earlier file must throw, and that
			// earlier file must be gone afterwards.
			Projection p = ProjectionTests.Calibrated(1);
			Assert.ThrowsAny<Exception>(() => p.Save(path, 1));
			Assert.False(File.Exists(path));
		}

		[Fact]
		public void FileCutShortInsideTheImageIsRejected()
		{
			string path = Saved("cut.lpf", 1);
			// Dropping the final byte truncates the file; opening it is expected to throw
			// EndOfStreamException.
			using (FileStream file = new FileStream(path, FileMode.Open))
				file.SetLength(file.Length - 1);
			Assert.Throws<EndOfStreamException>(() => new Projection(path, 1));
		}
	}
}
