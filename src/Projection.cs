/*
 * Fits per-axis scale factors to a projection image from measured segments and stores them with
 * the image in one file. Each Add, DeleteLast or Clear reruns Validate, which with two or more
 * segments solves a least-squares fit for D11 and D22, checks the segments against it and, on
 * success, derives the aspect ratios. Save writes a header and 4x4 matrix, then the image saved as
 * BMP and packed by Compress; Open reads the same layout back and unpacks the image through side
 * files named FileName plus "b", "c" and "b2".
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;
using System.Collections;

namespace LinearProjector
{
	internal class Projection
	{

		const int FILTER_LPF = 1;
		const int FILTER_BPF = 2;

		/// <summary>
		/// One measured segment: endpoints in x[1], y[1] and x[2], y[2], absolute pixel deltas and
		/// their squares, and the real length multiplied by factor.
		/// </summary>
		struct DeltaObj
		{
			public int[] x;
			public int[] y;
			public double dist;
			public int dx, dx2;
			public int dy, dy2;

			public DeltaObj(int x1, int y1, int x2, int y2, double distance, double factor)
			{
					x = new int[3];
					y = new int[3];
					x[1]=x1; x[2]=x2;
					y[1]=y1; y[2]=y2;
					dist = distance * factor;
					dx = Math.Abs(x[2]-x[1]);
					dy = Math.Abs(y[2]-y[1]);
					dx2 = dx*dx;
					dy2 = dy*dy;
			}
		}
		private double D11;
		private double D22;
		private ArrayList DeltaList = new ArrayList();
		private bool SolutionLight;
		private string FileName = "";
		private double AspectRatioX = 10;
		private double AspectRatioY = 10;
		private Image ProjectionImage;
		public int Units;

		/// <summary>
		/// With fewer than two segments nothing is recomputed; a singular or non-positive fit, or a
		/// failed check, marks the projection invalid.
		/// </summary>
		private void	Validate()
		{
			if (DeltaList.Count<2)
				return;

			if (CalculateMatrix()!=0)
			{
				ProjectionValid = false;
				return;
			}
			ProjectionValid = VerifySolution();
			if (ProjectionValid)
				CalculateAspectRatios();
		}

		/// <summary>
		/// Size equals the bytes Save writes for these fields: 4+4+2+2+1 plus 16 doubles of 8 bytes
		/// = 141.
		/// </summary>
		private class HEADER
		{
			public	uint	Size;
			public	uint	Type;
			public	ushort	MajorVersion;
			public	ushort	MinorVersion;
			public	byte	DataType;
			public	double	[,] TransformMatrix;

			public HEADER()
			{
				TransformMatrix = new double[4,4];
				Size		=	141;
				Type		=	541478988;
				MajorVersion=	1;
				MinorVersion=	0;
				DataType	=	1;
				for (short i=0; i<4; i++)
				{
					for(short j=0; j<4; j++)
					{
						TransformMatrix[i,j]= 0.0;
					}
				}
			}
		}
		/// <summary>
		/// Adds a Units byte and a trailing uint, so 141+1+4 = 146, also the default BitmapOffset.
		/// </summary>
		private class HEADER_BPF
		{
			public	uint	Size;
			public	uint	Type;
			public	ushort	MajorVersion;
			public	ushort	MinorVersion;
			public	byte	DataType;
			public	byte	Units;
			public	double	[,] TransformMatrix;
			public	uint	BitmapOffset;

			public HEADER_BPF()
			{
				TransformMatrix = new double[4,4];
				Size		=	146;
				Type		=	541478978;
				MajorVersion=	1;
				MinorVersion=	0;
				DataType	=	1;
				Units		=	1;
				for (short i=0; i<4; i++)
				{
					for(short j=0; j<4; j++)
					{
						TransformMatrix[i,j]= 0.0;
					}
				}
				BitmapOffset	= 146;
			}
		}
		Projection.HEADER 		Header;
		Projection.HEADER_BPF 	HeaderBpf;
		int FilterIndex = FILTER_LPF;

		/// <summary>
		/// Units is set before Open because Open derives the aspect ratios, which depend on it.
		/// </summary>
		public Projection(string filename, int units)
		{
			Header = new Projection.HEADER();
			HeaderBpf = new Projection.HEADER_BPF();
			FileName = filename;
			Units = units;
			Open();
		}

		/// <summary>
		/// Units stays 0 here, which CalculateAspectRatios treats as feet.
		/// </summary>
		public Projection()
		{
			Header = new Projection.HEADER();
			HeaderBpf = new Projection.HEADER_BPF();
			FileName = "";
		}
		public void	SetImage(Image image)
		{
			ProjectionImage = image;
		}
		public Image GetImage()
		{
			return ProjectionImage;
		}
		public string GetFileName()
		{
			return FileName;
		}
		public void SetFileName(string filename)
		{
			FileName = filename;
		}
		public void SetFileName(string filename, int filter_index)
		{
			FileName = filename;
			FilterIndex = filter_index;
		}

		/// <summary>
		/// The type word chooses the header layout; the matrix is read into Header for both
		/// formats. Throws EndOfStreamException when fewer bytes remain than the block's code byte
		/// count claims.
		/// </summary>
		public short Open()
		{
			FileStream decom = new FileStream(FileName, FileMode.Open);
			BinaryReader rd = new BinaryReader(decom);
			uint size = rd.ReadUInt32();
			uint type = rd.ReadUInt32();
			if (type==541478978)	// "BPF"
			{
				FilterIndex = FILTER_BPF;
				HeaderBpf.Size = size;
				HeaderBpf.Type = type;
				HeaderBpf.MajorVersion = rd.ReadUInt16();
				HeaderBpf.MinorVersion = rd.ReadUInt16();
				HeaderBpf.DataType = rd.ReadByte();
				HeaderBpf.Units = rd.ReadByte();
			}
			else
			{
				FilterIndex = FILTER_LPF;
				Header.Size = size;
				Header.Type = type;
				Header.MajorVersion = rd.ReadUInt16();
				Header.MinorVersion = rd.ReadUInt16();
				Header.DataType = rd.ReadByte();
			}
			for (short i=0; i<4; i++)
			{
				for (short j=0; j<4; j++)
				{
					Header.TransformMatrix[i,j] = rd.ReadDouble();
				}
			}
			// Only the diagonal scales are kept; they restore the aspect ratios without any
			// segments.
			D11 = Header.TransformMatrix[0,0];
			D22 = Header.TransformMatrix[1,1];
			CalculateAspectRatios();
			if (FilterIndex==FILTER_BPF)
			{
				HeaderBpf.BitmapOffset = rd.ReadUInt32();
			}

			// Explode reads its header from offset 0 of a named file, so the packed block is
			// copied out to its own file first.
			string compressed = FileName+'c';
			if (File.Exists(compressed))
			{
				File.Delete(compressed);
			}
			FileStream copy = new FileStream(compressed, FileMode.Create);
			BinaryWriter wr = new BinaryWriter(copy);
			// Reads the block's code byte count word and then steps back, so the copy takes the
			// block's 8-byte header, its 256 frequencies and the code bytes.
			long size2 = (long)rd.ReadUInt32() + 8 + 256*4;
			decom.Position-=4;
			if (size2 > decom.Length - decom.Position)
			{
				wr.Close();
				rd.Close();
				throw new EndOfStreamException();
			}
			for (long i=0; i<size2; i++)
			{
				byte val = rd.ReadByte();
				wr.Write(val);
			}
			wr.Close();
			copy.Close();
			string uncompressed = FileName+'b';
			if (File.Exists(uncompressed))
			{
				File.Delete(uncompressed);
			}
			Compress comp = new Compress(compressed, uncompressed);
			comp.DoExplode();
			string final = FileName+"b2";
			// Image.FromFile holds its source file open while the image lives; loading from the b2
			// copy lets the b file be deleted below.
			File.Copy(uncompressed, final, true);
			ProjectionImage = Image.FromFile(final);
			File.Delete(uncompressed);
			rd.Close();
			decom.Close();
			return 0;
		}
			
		/// <summary>
		/// Overloads chain: this one sets the format, the next sets FileName, and Save() writes.
		/// </summary>
		public short Save(string filename, int filter_index)
		{
			FilterIndex = filter_index;
			return Save(filename);
		}
		public short Save(string filename)
		{
			SetFileName(filename);
			return Save();
		}
		/// <summary>
		/// Writes the header for FilterIndex, then saves the image as BMP to FileName plus "b",
		/// packs it to FileName plus "c" and appends those bytes, giving the layout Open reads.
		/// </summary>
		public short Save()
		{
			if (File.Exists(FileName))
			{
				File.Delete(FileName);
			}
			FileStream comp = new FileStream(FileName, FileMode.CreateNew);
			BinaryWriter wr = new BinaryWriter(comp);
			if (FilterIndex==FILTER_BPF)
			{
				wr.Write(HeaderBpf.Size);
				wr.Write(HeaderBpf.Type);
				wr.Write(HeaderBpf.MajorVersion);
				wr.Write(HeaderBpf.MinorVersion);
				wr.Write(HeaderBpf.DataType);
				wr.Write(HeaderBpf.Units);
			}
			else
			{
				wr.Write(Header.Size);
				wr.Write(Header.Type);
				wr.Write(Header.MajorVersion);
				wr.Write(Header.MinorVersion);
				wr.Write(Header.DataType);
			}
			for (short i=0; i<4; i++)
			{
				for (short j=0; j<4; j++)
				{
					wr.Write(Header.TransformMatrix[i,j]);
				}
			}
			if (FilterIndex==FILTER_BPF)
			{
				wr.Write(HeaderBpf.BitmapOffset);
			}
			string uncompressed = FileName+'b';
			string compressed = FileName+'c';
			try {
				ProjectionImage.Save(uncompressed, ImageFormat.Bmp);
			} catch(Exception)	// The side file would be missing or stale, so the
									// half-written projection is removed and the error passed on
			{
				wr.Close();
				File.Delete(FileName);
				throw;
			}
			Compress compressor = new Compress(uncompressed, compressed);
			compressor.DoCompress();
			FileStream fstream = new FileStream(compressed, FileMode.Open);
			BinaryReader br = new BinaryReader(fstream);
			byte val;
			// Copies until ReadByte throws at end of stream.
			try {
				while (true)
				{
					val = br.ReadByte();
					wr.Write(val);
				}
			}catch(Exception)
			{
			}
			br.Close();
			fstream.Close();
			wr.Close();
			comp.Close();

			return 0;
		}
		public void	Clear()
		{
			DeltaList.Clear();
			Validate();
		}
		public void DeleteLast()
		{
			if (DeltaList.Count > 0)
			{
				DeltaList.RemoveAt(DeltaList.Count-1);
			}
			Validate();
		}
		public void Add(int x1, int y1, int x2, int y2, double distance, double factor)
		{
			DeltaObj obj = new DeltaObj(x1, y1, x2, y2, distance, factor);
			DeltaList.Add(obj);
			Validate();
		}

		/// <summary>
		/// Example: D11 = 0.1 and D22 = 0.2 give ratios 1 and 0.5; with Units 0 each is then
		/// divided by 0.3048.
		/// </summary>
		private void CalculateAspectRatios()
		{
			AspectRatioX = 0.1/D11;
			AspectRatioY = 0.1/D22;
			if (Units==0) // -Feet
			{
				AspectRatioX/=0.3048;
				AspectRatioY/=0.3048;
			}
		}

		public int GetCount()
		{
			return DeltaList.Count;
		}

		/// <summary>
		/// dx and dy get no decimals, the distance two, separated by fixed runs of spaces.
		/// </summary>
		public string GetItemString(int index)
		{
			string s;
			DeltaObj obj = (DeltaObj)DeltaList[index];
			s= "       " 
				+ obj.dx.ToString("N0") 
				+ "              "
				+ obj.dy.ToString("N0") 
				+ "                " 
				+ obj.dist.ToString("N2");
			return s;
		}
		/// <summary>
		/// DeltaObj is a struct, so the list yields a copy and writing it back keeps the scaled
		/// distance. D11, D22 and validity are not recomputed.
		/// </summary>
		public void AdjustMeasures(double adjustment)
		{
			AspectRatioX *= adjustment;
			AspectRatioY *= adjustment;
			DeltaObj obj;
			for (short i=0; i<DeltaList.Count; i++)
			{
				obj = (DeltaObj)DeltaList[i];
				obj.dist = obj.dist * adjustment;
				DeltaList[i] = obj;
			}
		}

		/// <summary>
		/// Least-squares fit of dist² ≈ i·dx² + j·dy² over all segments; the sums form the normal
		/// equations, solved by Cramer's rule, with i = D11² and j = D22². Example: segments (dx
		/// 100, dy 0, dist 10) and (dx 0, dy 50, dist 10) give i = 0.01 and j = 0.04, so D11 = 0.1
		/// and D22 = 0.2. Returns -1 with the matrix unchanged when den is zero, as with all
		/// segments horizontal, or when i or j is not positive.
		/// </summary>
		public int	CalculateMatrix ()
		{
			double dist2;
			double sumx2 = 0;
			double sumy2 = 0;
			double sumdx2dy2 = 0;
			double sumdx4 = 0;
			double sumdy4 = 0;
			foreach (DeltaObj obj in DeltaList)
			{
				dist2 = obj.dist * obj.dist;
				sumx2 += obj.dx2 * dist2;
				sumy2 += obj.dy2 * dist2;
				sumdx2dy2 += ((double)obj.dx2*(double)obj.dy2);
				sumdx4 += ((double)obj.dx2*(double)obj.dx2);
				sumdy4 += ((double)obj.dy2*(double)obj.dy2);
			}
			double i, j;
			double den = (sumdx4*sumdy4 - sumdx2dy2*sumdx2dy2);
			if (den==0)	// Firewall on the following two equations
				return -1;

			i = (sumx2*sumdy4 - sumy2*sumdx2dy2) / den;
			j = (sumy2*sumdx4 - sumx2*sumdx2dy2) / den;
			if ((i<=0) || (j<=0)) // firewall
			{
				return -1;
			}
			else
			{
				// Both headers get the same diagonal, so either format saves the fit.
				D11 = Math.Sqrt(i);
				D22 = Math.Sqrt(j);
				Header.TransformMatrix[0,0] = D11;
				Header.TransformMatrix[1,1] = D22;
				Header.TransformMatrix[2,2] = 1.0;
				Header.TransformMatrix[3,3] = 1.0;

				HeaderBpf.TransformMatrix[0,0] = D11;
				HeaderBpf.TransformMatrix[1,1] = D22;
				HeaderBpf.TransformMatrix[2,2] = 1.0;
				HeaderBpf.TransformMatrix[3,3] = 1.0;

				return 0;
			}
		}
		/// <summary>
		/// Each segment's predicted length sqrt(D11²·dx² + D22²·dy²) must lie within 0.5 of its
		/// measured length; the first miss returns false.
		/// </summary>
		private bool VerifySolution()
		{
			SolutionLight = false;
			double dist;
			foreach (DeltaObj obj in DeltaList)
			{
				dist = Math.Sqrt(D11*D11 * obj.dx2 + D22*D22 * obj.dy2);
				if (!WithinTolerance(dist, obj.dist))
					return false;
			}

			SolutionLight = true;
			return true;
		}
		/// <summary>
		/// A difference of exactly 0.5 still passes.
		/// </summary>
		private bool WithinTolerance(double real, double calc)
		{
			double diff = Math.Abs(calc-real);
			if (diff>0.5)
				return false;
			else
				return true;
		}
		public double GetAspectRatioX()
		{
			return AspectRatioX;
		}
		public double GetAspectRatioY()
		{
			return AspectRatioY;
		}
		bool	ProjectionValid = false;
		public bool Valid()
		{
			return ProjectionValid;
		}
	}
}
