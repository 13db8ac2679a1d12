/*
 * Rebuilds a key byte array from the five pieces that KeyMangler.MangleKey produces. The first
 * piece holds the original length, the stretch multiplier and a seed. The seed drives
 * GenerateBasePieces to regenerate the same four mask arrays the mangler XORed the key into.
 * DemangleKey then walks the key places in the same round-robin over four pieces and XORs each
 * stored value with its regenerated mask to recover the byte.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Xsa.Web.Config
{
	internal static class KeyDemangler
	{
		internal static byte[] DemangleKey(List<Object> mangledPieces)
		{
			byte[] key = new byte[4];

			try
			{
				// First piece is the size
				int[] size = mangledPieces[0] as int[];
				int keyOriginalSize = size[0];
				int keyStretchMultiplier = size[1];
				key = new byte[keyOriginalSize];
				int expandedSize = keyOriginalSize * keyStretchMultiplier;
				System.Random seededSequence = new Random(size[2]);

				// Pieces 1 to 4 are read as IF, BR, BF and IR, which matches the order MangleKey
				// adds them in.
				int[] KeyIF = mangledPieces[1] as int[];
				byte[] KeyBF = mangledPieces[3] as byte[];
				int[] KeyIR = mangledPieces[4] as int[];
				byte[] KeyBR = mangledPieces[2] as byte[];

				int[] KeyForwardInts;
				byte[]KeyForwardBytes;
				int[] KeyReverseInts;
				byte[] KeyReverseBytes;	
				KeyDemangler.GenerateBasePieces(expandedSize, 
					seededSequence, 
					out KeyForwardInts,
					out KeyForwardBytes,
					out KeyReverseInts,
					out KeyReverseBytes);

				// now stitch together in the correct order
				int keyChunk = 0;
				// Place p uses piece p % 4, at index p × multiplier counted from the front or from
				// the end; with length 8 and multiplier 3, places 0 to 3 read IF[0], BF[3], IR[17]
				// and BR[14].
				int expandedPlace = 0;
				int expandedReversePlace = expandedSize - 1;
				for (int place = 0; place < keyOriginalSize; ++place)
				{
					switch (keyChunk)
					{
						case 0: key[place] = PullByteFromInt(KeyIF[expandedPlace], place, KeyForwardInts[expandedPlace]); break;
						case 1: key[place] = PullByteFromByte(KeyBF[expandedPlace], KeyForwardBytes[expandedPlace]);  break;
						case 2: key[place] = PullByteFromInt(KeyIR[expandedReversePlace], place, KeyReverseInts[expandedReversePlace]); break;
						case 3: key[place] = PullByteFromByte(KeyBR[expandedReversePlace], KeyReverseBytes[expandedReversePlace]); break;
					}
					expandedPlace += keyStretchMultiplier;
					expandedReversePlace -= keyStretchMultiplier;
					keyChunk++;
					if (keyChunk > 3) keyChunk = 0;
				}
			}
			catch { }

			// Any exception in the try, such as a missing or mistyped piece, is swallowed. The
			// result is then the four zero bytes if it came before the key was sized, or else the
			// sized key filled up to the failing place.
			return key;
		}

		/// <summary>
		/// Mangling and demangling both call this, so the draw order must stay as it is: forward
		/// and reverse ints interleaved, then forward bytes, then reverse bytes. Otherwise keys
		/// mangled earlier no longer come back.
		/// </summary>
		internal static void GenerateBasePieces( int expandedSize, Random randomSeq, out int[] intForwardPiece, out byte[] byteForwardPiece, out int[] intReversePiece, out byte[] byteReversePiece )
		{
			// Now get ready to pull bits and pieces from these base sequences
			intForwardPiece = new int[expandedSize];
			byteForwardPiece = new byte[expandedSize];
			intReversePiece = new int[expandedSize];
			byteReversePiece = new byte[expandedSize];
			for( int i = 0; i < expandedSize; ++i )
			{
				intForwardPiece[i] = randomSeq.Next();
				intReversePiece[i] = randomSeq.Next();
			}
			randomSeq.NextBytes( byteForwardPiece );
			randomSeq.NextBytes( byteReversePiece );
		}

		private static byte PullByteFromByte( byte value, byte mask )
		{
			return (byte)(value ^ mask);
		}

		/// <summary>
		/// Undoes PutByteInInt: removing the mask leaves the key byte shifted left by i % 24, so
		/// shifting right and keeping the low eight bits returns it.
		/// </summary>
		private static byte PullByteFromInt( int value, int i, int mask )
		{
			int keyShift = i % 24;
			int keyValue = value ^ mask;
			return (byte)(keyValue >> keyShift);
		}
	}
}
