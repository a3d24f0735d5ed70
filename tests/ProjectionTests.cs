/*
 * Checks the scale fit on small hand-made entries. A consistent set must be valid, with the
 * expected ratios, entry text, counts and feet conversion. Sets that leave a scale unconstrained
 * or that contradict each other must be invalid. AdjustMeasures must scale both the ratios and the
 * distances.
 */
using System;
using Xunit;

namespace LinearProjector.Tests
{
	public class ProjectionTests
	{
		// Entries that agree with 0.02 per pixel across and 0.03 down.
		internal static Projection Calibrated(int units)
		{
			Projection p = new Projection();
			p.Units = units;
			p.Add(0, 0, 100, 0, 2.0, 1);
			p.Add(0, 0, 0, 100, 3.0, 1);
			// At 0.02 per pixel across and 0.03 down, the 100 by 100 pixel diagonal measures
			// sqrt(2² + 3²) = sqrt(13), so all three entries agree.
			p.Add(0, 0, 100, 100, Math.Sqrt(13), 1);
			return p;
		}

		[Fact]
		public void FitsTheScaleAndShowsTheEntries()
		{
			Projection p = Calibrated(1);
			Assert.True(p.Valid());
			// The expected ratio is 0.1 divided by the per-pixel scale: 0.1/0.02 = 5 across and
			// 0.1/0.03 ≈ 3.33 down. With feet, each is further divided by 0.3048.
			Assert.Equal(0.1/0.02, p.GetAspectRatioX(), 6);
			Assert.Equal(0.1/0.03, p.GetAspectRatioY(), 6);
			Assert.Equal(3, p.GetCount());
			Assert.Equal("       100              100                " + Math.Sqrt(13).ToString("N2"), p.GetItemString(2));

			Projection feet = Calibrated(0);
			Assert.Equal(0.1/0.02/0.3048, feet.GetAspectRatioX(), 6);
			Assert.Equal(0.1/0.03/0.3048, feet.GetAspectRatioY(), 6);

			p.DeleteLast();
			Assert.Equal(2, p.GetCount());
			p.Clear();
			Assert.Equal(0, p.GetCount());
		}

		[Fact]
		public void RejectsFitsWithNoSolutionOrThatDisagree()
		{
			Projection horizontal = new Projection();
			// Both entries are horizontal, so nothing fixes the vertical scale.
			horizontal.Add(0, 0, 100, 0, 2.0, 1);
			horizontal.Add(0, 0, 50, 0, 1.0, 1);
			Assert.False(horizontal.Valid());

			Projection disagreeing = new Projection();
			disagreeing.Add(0, 0, 100, 0, 2.0, 1);
			disagreeing.Add(0, 0, 0, 100, 3.0, 1);
			// A distance of 10 conflicts with the sqrt(13) ≈ 3.61 implied by the first two
			// entries.
			disagreeing.Add(0, 0, 100, 100, 10.0, 1);
			Assert.False(disagreeing.Valid());
		}

		[Fact]
		public void AdjustMeasuresScalesRatiosAndDistances()
		{
			Projection p = Calibrated(1);
			p.AdjustMeasures(2);
			Assert.Equal(2*0.1/0.02, p.GetAspectRatioX(), 6);
			Assert.Equal(2*0.1/0.03, p.GetAspectRatioY(), 6);
			// The first entry's distance of 2.0, doubled, must show as 4 in N2 form at the end of
			// the line.
			Assert.EndsWith(" " + 4.0.ToString("N2"), p.GetItemString(0));
		}
	}
}
