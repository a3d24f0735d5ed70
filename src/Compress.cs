/*
 * Huffman-codes a file byte by byte and decodes it back. Compressing runs three passes in order:
 * count the 256 byte frequencies, build a code tree from them, then reread the input and write an
 * 8-byte count header, the 1024-byte frequency table and the packed code bits. Decoding reads that
 * table back and rebuilds the same tree with the same BuildTree, so both sides rely on one
 * deterministic tie-breaking rule. The tree arrays, the frequency table and the decoder's position
 * (ThisNode, mask) are instance fields that carry over between calls within a run.
 */
using System;
using System.IO;

namespace LinearProjector
{
	/// <summary>
	/// Code tree node; leaves carry a byte in val, and parent links let GetCode climb from a leaf
	/// to the root.
	/// </summary>
	public class Node
	{
		public Node left;
		public Node right;
		public Node parent;
		public bool leaf;
		public byte val;
		public uint frequency;
		public Node()
		{
			left=null;
			right=null;
			parent=null;
			leaf=false;
			val=40;
			frequency=0;
		}
	}

	public class Compress
	{
		public  int TotalBytes;
		private string infile;
		private string outfile;
		/// <summary>
		/// Entries 0-255 hold byte counts; entries from 256 up receive the summed counts of merged
		/// nodes as BuildTree creates them, so one array ranks both kinds of node.
		/// </summary>
		private uint[] Frequency = new uint[513];
		/// <summary>
		/// Nodes 0-255 are leaves indexed by byte value, so GetCode finds a byte's leaf directly;
		/// merged nodes fill from 256 upward.
		/// </summary>
		private Node[] TreeNode = new Node[513];
		private Node RootNode;
		private char	[,]   Value	    = new char[200,200];
		private byte	[,]   ValFlag	= new byte[200,200]; //0 Blank, 1 Leaf, 2 Tree
		/// <summary>
		/// Decoder position in the tree and bit mask within the current byte; both persist across
		/// TraverseTree calls, so one code can span two input bytes.
		/// </summary>
		private	Node	ThisNode;
		private byte	ThisBit;
		private	byte	mask = 1;

		public Compress(String inf, String outf)
		{
			infile = inf;
			outfile = outf;
			TotalBytes = 0;
		}
		public void		DoCompress()
		{
			GenerateFrequencyTable();
			BuildTree();
			Implode();
		}
		public void DoExplode()
		{
			Explode();
		}
		/// <summary>
		/// Reading stops when ReadByte throws at end of stream, which the empty catch absorbs. An
		/// empty file leaves all counts zero and TotalBytes 0.
		/// </summary>
		private void	GenerateFrequencyTable()
		{
			byte data;
			uint totalbytes=0;
			FileStream fin = new FileStream(infile, FileMode.Open);
			BinaryReader br = new BinaryReader(fin);
			for (short i=0; i<256; i++)
				Frequency[i] = 0;
			try {
				while (true)
				{
					data = br.ReadByte();
					totalbytes++;
					Frequency[data]++;
				}
			} catch(Exception)
			{
			}
			TotalBytes = (int)totalbytes;
			br.Close();
			fin.Close();
		}
		/// <summary>
		/// Repeatedly merges the two selected nodes with the smallest counts into a new node until
		/// one remains. All 256 leaves take part even with zero count, so there are always 255
		/// merges, NewNodeCounter ends at 511 and the root is node 510.
		/// </summary>
		private void BuildTree()
		{
			short	NewNodeCounter = 256;
			uint	zz;
			bool	[] NodeSelectFlag = new bool[513];
			bool	MoreToDo = false;

			for (zz=0; zz<513; zz++)
			{
				TreeNode[zz] = new Node();
				if (zz<=255)
				{
					NodeSelectFlag[zz] = true;
					TreeNode[zz].leaf = true;
					TreeNode[zz].val= (byte)zz;
				}
				else
					NodeSelectFlag[zz] = false;
			}

			do {
				MoreToDo = false;
				bool NodeSelected1 = false;
				bool NodeSelected2 = false;
				uint mfval1=0; 
				uint mfval2=0;
				uint mfindex1=0;
				uint mfindex2=0;
				// Keeps the smallest count in mfval1/mfindex1 and the second smallest in
				// mfval2/mfindex2; strict comparisons let the lower index win ties. Example:
				// counts 5, 3, 3 at indices 0, 1, 2 pick index 1 then index 2.
				for (zz=0; zz<512; zz++)
				{
					if (NodeSelectFlag[zz]==true)
					{
						MoreToDo = true;
						if (NodeSelected1==false)
						{
							mfval1 = Frequency[zz];
							mfindex1 = zz;
							NodeSelected1=true;
						}
						else if (NodeSelected2==false)
						{
							if (Frequency[zz] < mfval1)
							{
								mfval2 = mfval1;
								mfindex2 = mfindex1;
								mfval1 = Frequency[zz];
								mfindex1 = zz;
							}
							else
							{
								mfval2 = Frequency[zz];
								mfindex2 = zz;
							}
							NodeSelected2 = true;
						}
						else
						{
							if (Frequency[zz] < mfval1)
							{
								mfval2 = mfval1;
								mfindex2 = mfindex1;
								mfval1 = Frequency[zz];
								mfindex1 = zz;
							}
							else if (Frequency[zz] < mfval2)
							{
								mfval2 = Frequency[zz];
								mfindex2 = zz;
							}
						}
					}
				} // for
				if (MoreToDo==true)
				{
					// A single selected node left is the root, so merging stops.
					if ((NodeSelected1==false) || (NodeSelected2==false))
						break;
					TreeNode[mfindex1].parent = TreeNode[NewNodeCounter];
					TreeNode[mfindex2].parent = TreeNode[NewNodeCounter];
					// The lower index goes left; left is bit 0 and right is bit 1 in the codes.
					if (mfindex1 <= mfindex2)
					{
						TreeNode[NewNodeCounter].left  = TreeNode[mfindex1];
						TreeNode[NewNodeCounter].right = TreeNode[mfindex2];
					}
					else
					{
						TreeNode[NewNodeCounter].left  = TreeNode[mfindex2];
						TreeNode[NewNodeCounter].right = TreeNode[mfindex1];
					}
					TreeNode[NewNodeCounter].frequency = mfval1 + mfval2;
					// Stored in Frequency too, so later scans compare the new node against the
					// rest.
					Frequency[NewNodeCounter] = mfval1 + mfval2;
					NodeSelectFlag[mfindex1] = false;
					NodeSelectFlag[mfindex2] = false;
					NodeSelectFlag[NewNodeCounter] = true;
					NewNodeCounter++;
				}
			} while (MoreToDo==true);

			RootNode = TreeNode[NewNodeCounter-1];
		}

		/// <summary>
		/// Rereads infile and packs each byte's code into output bytes starting at bit 0. The two
		/// header counts are written last by seeking back to offset 0. Returns the code byte count.
		/// </summary>
		uint Implode()
		{
			byte data;
			byte [] code = new byte[16];
			uint totalbits2 = 0;
			uint totalbytes = 0;
			byte numbits;

			FileStream fin = new FileStream(infile, FileMode.Open);
			BinaryReader br = new BinaryReader(fin);
			FileStream fout = new FileStream(outfile, FileMode.Create, FileAccess.Write);
			BinaryWriter bw = new BinaryWriter(fout);

			// The first 8 bytes are kept for the code byte count and input byte count, written once
			// encoding ends; the 256 frequencies follow them.
			uint currentpos = 8;
			bw.Seek((int)currentpos, SeekOrigin.Begin);
			for (int i=0; i<256; i++)
			{
				bw.Write(Frequency[i]);
				currentpos+=4;
			}

			byte outmask= 1;
			byte outbits= 1;
			byte outbyte= 0;
			try {
				while (true)
				{
					data = br.ReadByte();
					totalbytes++;
					numbits = GetCode(ref data, ref code);
					totalbits2 += numbits;
					// outmask restarts at bit 0 of code[0] for each symbol; i/8 picks the code
					// byte, so code bit 8 is bit 0 of code[1].
					outmask = 1;
					for (short i=0; i<numbits; i++)
					{
						if ((code[i/8] & outmask) > 0)
						{
							outbyte = (byte)(outbyte | outbits);
						}
						if (outbits == 128)
							outbits = 1;
						else
							outbits = (byte)(outbits<<1);
						if (outmask == 128)
							outmask = 1;
						else
							outmask = (byte)(outmask<<1);
						// outbits wrapping back to 1 means eight bits have collected in outbyte.
						if (outbits==1)
						{
							bw.Write(outbyte);
							outbyte=0;
						}
					}
				}
			} catch(Exception)
			{
			}
			// Flushes a final byte with fewer than 8 bits; the byte count covers it.
			if (outbits!=1)
				bw.Write(outbyte);

			bw.Seek(0, SeekOrigin.Begin);
			// Rounds bits up to whole bytes: 13 code bits give (13+7)/8 = 2.
			bw.Write((totalbits2+7)/8);
			bw.Write(totalbytes);
			
			bw.Seek(0, SeekOrigin.End);

			bw.Close();
			fout.Close();
			br.Close();
			fin.Close();
			return ((totalbits2+7)/8);
		}

		/// <summary>
		/// Reads the header and frequency table, rebuilds the tree and decodes bits until the
		/// header's byte count is written; a read failure ends decoding through the catch.
		/// </summary>
		uint Explode()
		{
			uint byteswritten = 0;
			uint totalbytes;

			FileStream fin = new FileStream(infile,FileMode.Open,FileAccess.Read);
			BinaryReader br = new BinaryReader(fin);
			FileStream fout = new FileStream(outfile,FileMode.Create,FileAccess.Write);
			BinaryWriter bw = new BinaryWriter(fout);

			br.ReadUInt32();  // throw away the code byte count.
			totalbytes = br.ReadUInt32();
			// Every byte is coded with at least one bit, so the decoded size
			// cannot exceed eight bytes per byte of input.
			ulong maxbytes = 8UL * (ulong)fin.Length + 7UL;
			if (totalbytes > maxbytes)
				totalbytes = (uint)maxbytes;
			// Counts from 256 up are zeroed before BuildTree fills them while merging.
			for (short i=0; i<512; i++)
			{
				if (i<256)
					Frequency[i]=br.ReadUInt32();
				else
					Frequency[i]=0;
			}
			BuildTree();

			byte val, parsebyte;
			byte returnval = 0;
			try {
				while (byteswritten<totalbytes)
				{
					parsebyte = br.ReadByte();
					// val counts the unused bits of parsebyte; TraverseTree decrements it.
					val = 8;
					// Stops at the header's byte count, so the padding bits of the last byte
					// decode into nothing.
					while ((val!=0) && (byteswritten<totalbytes)){
						// False means the byte ran out mid-code; ThisNode keeps the partial path
						// for the next byte.
						if (TraverseTree(ref parsebyte, ref val, ref returnval))
						{
							bw.Write(returnval);
							byteswritten++;
						}
					}
				}
			}catch(Exception)
			{
			}
			// Pads with zeros up to the byte count from the header when the code bytes run out early.
			for (uint i=byteswritten; i<totalbytes; i++)
			{
				bw.Write((byte)0);
			}
			br.Close();
			fin.Close();
			bw.Close();
			fout.Close();

			return (byteswritten);
		}

		private void DumpTreeToArray()
		{
			short x,y;
			for (x=0; x<200; x++)
				for (y=0; y<200; y++)
					ValFlag[x,y]=0;

			Print(RootNode, 0, 100, 50);
		}
		/// <summary>
		/// A child sits one row lower and cdiv columns left or right, with cdiv halving each level
		/// (50, 25, 12, ...) from the root at column 100.
		/// </summary>
		private void Print(Node node, int row, int col, int cdiv)
		{

			if (node.leaf)
			{
				Value[row,col] = (char)node.val;
				ValFlag[row,col] = 1;
				return;
			}
			Print(node.left, row+1, col-cdiv, cdiv/2);
			Print(node.right, row+1, col+cdiv, cdiv/2);
			ValFlag[row,col] = 2;
		}
		/// <summary>
		/// Writes the first 20 grid rows: " * " for an internal node, a leaf's byte as a number,
		/// three spaces for an empty cell.
		/// </summary>
		private void PrintTree(string filename)
		{
			short x,y;
			FileStream tree = new FileStream(filename, FileMode.Create, FileAccess.Write);
			StreamWriter wr = new StreamWriter(tree);
			for (x=0; x<20; x++)
			{
				for (y=0; y<200; y++)
				{
					if (ValFlag[x,y]>=1)
					{
						if (ValFlag[x,y]==2)
							wr.Write(" * ");
						else
						{
							wr.Write(" ");
							wr.Write((int)Value[x,y]);
						}
					}
					else
						wr.Write("   ");
				}
				wr.WriteLine();
			}
			wr.Close();
		}

		/// <summary>
		/// Follows ParseByte from the bit mask selects, left on 0 and right on 1, until a leaf or
		/// the byte's end. On a leaf it returns the byte and clears ThisNode so the next call
		/// starts at the root; mask stays put unless the byte is used up, so the next code reads on
		/// in the same byte.
		/// </summary>
		private bool TraverseTree(ref byte ParseByte, ref byte BitsLeft, ref byte ReturnByte)
		{
			if (ThisNode == null)
				ThisNode = RootNode;
			do
			{
				ThisBit =  (byte) (mask & ParseByte);

				if (ThisBit==0)
				{
					ThisNode = ThisNode.left;
				}
				else
				{
					ThisNode = ThisNode.right;
				}
				BitsLeft--;
				mask = (byte)(mask << 1);
			} while ((ThisNode.leaf==false) && (BitsLeft>0));

			if (ThisNode.leaf == true)
			{
				ReturnByte = ThisNode.val;
				ThisNode = null;
				if (BitsLeft == 0)
					mask = 1;
				return (true);
			}
			else
			{
				// No leaf reached before the byte ran out; the next byte starts at bit 0.
				mask = 1;
				return(false);
			}
		}

		/// <summary>
		/// Climbs from the byte's leaf to the root, then reverses the bits so code holds the
		/// root-to-leaf path from bit 0 of code[0]. Returns the code length.
		/// </summary>
		private byte GetCode(ref byte ThisByte, ref byte [] code)
		{
			Node currentnode=null;
			Node parent=null;

			byte  numbits = 0;
			byte  inmask = 1;
			byte  outmask = 1;
			short  currentoutbyte = 0;
			short  currentbyte = 0;
			byte [] ts = new byte[32];
			for (byte i=0; i<10; i++)
			{
				code[i] = 0;
				ts[i] = 0;
			}

			currentnode = TreeNode[ThisByte];
			parent = TreeNode[ThisByte].parent;

			// This loop sets the numbers from the tree
			while(parent!=null) 
			{

				// ts collects the path leaf-first: bit k is 1 when the node k levels above the
				// leaf is its parent's right child.
				numbits++;
				if (parent.right == currentnode)
					ts[currentbyte] = (byte) (ts[currentbyte]| inmask);

				inmask = (byte) (inmask<<1);
				if (inmask==0) inmask = 1;
				if (inmask==1)currentbyte++;
				currentnode = parent;
				parent = currentnode.parent;
			}

			// Moves inmask back to bit numbits-1, the last bit set, stepping to bit 7 of the
			// previous byte when it sat at bit 0.
			inmask = (byte) (inmask >> 1);
				if (inmask==0){
					currentbyte--;
				 inmask = 128;// shift right 
				};

			// Reads ts from its highest bit down while writing code upward. Example: path right,
			// right, left gives ts 110 in binary and code 011, so code bit 0 is the first step
			// from the root.
			for (byte i=0; i<numbits; i++)
			{
				if ((ts[currentbyte] & inmask) > 0)
				{
					code[currentoutbyte] = (byte)(code[currentoutbyte] | outmask);
				}

				outmask = (byte) (outmask<<1);
				if (outmask==0){
					currentoutbyte++;
					outmask = 1;
				}
				inmask = (byte) (inmask >> 1);
				if (inmask==0){
					currentbyte--;
					inmask = 128;// shift right 
				};
			}
			return (numbits); 
		} 
 	}
} // name space
