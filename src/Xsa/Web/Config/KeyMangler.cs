/*
 * Hides key bytes among pseudo-random values and provides XOR masking helpers. MangleKey spreads a
 * key over four arrays, each three times the key's length, drawn from a Random with a fixed seed.
 * It writes each key byte, XORed, into one slot and returns the arrays after a header that lets
 * KeyDemangler regenerate the masks. MangleBytes and MangleIntegers XOR with an int mask and are
 * their own inverse, so the same call with the same mask both hides and restores a value.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Xsa.Web.Config
{
	internal static class KeyMangler
	{
		#region Fields
		private static Random m_genericRandomSequence = new Random();
		#endregion

		/// <summary>
		/// Shared unseeded generator; AuthenticationService draws its per-process mask from it.
		/// </summary>
		internal static Random GenericRandomSequence
		{
			get
			{
				return m_genericRandomSequence;
			}
		}

		private const int RandomSeed = 1092387456;
		private const int ExpansionMultiplier = 3;
		private static byte PutByteInByte( byte key, byte mask )
		{
			return ( byte )( key ^ mask );
		}

		/// <summary>
		/// The key byte is shifted left by i % 24 before masking, so place 0 carries it in the low
		/// bits and place 23 carries it in bits 23 to 30.
		/// </summary>
		private static int PutByteInInt( byte[] key, int i, int mask )
		{
			int keyShift = i % 24;
			int keyValueShifted = key[i] << keyShift;
			return ( keyValueShifted ^ mask );
		}

		internal static List<Object> MangleKey( byte[] key )
		{
			List<Object> mangledPieces = new List<object>();

			// An empty key gives empty arrays, and only the header piece carries values.
			int expandedSize = key.Length * ExpansionMultiplier;
			System.Random seededSequence = new Random( RandomSeed );

			// Now get ready to pull bits and pieces from these base sequences
			int[] KeyForwardInts;
			byte[] KeyForwardBytes;
			int[] KeyReverseInts;
			byte[] KeyReverseBytes;
			KeyDemangler.GenerateBasePieces( expandedSize, 
				seededSequence, 
				out KeyForwardInts,
				out KeyForwardBytes,
				out KeyReverseInts,
				out KeyReverseBytes );

			// now stitch together in the correct order
			int keyChunk = 0;
			int expandedPlace = 0;
			// Only every third slot holds key data; the other slots stay as plain draws from the
			// seeded sequence.
			int expandedReversePlace = expandedSize - 1;
			for( int place = 0; place < key.Length; ++place )
			{
				switch( keyChunk )
				{
					case 0: KeyForwardInts[expandedPlace] = PutByteInInt( key, place, KeyForwardInts[expandedPlace] ); break;
					case 1: KeyForwardBytes[expandedPlace] = PutByteInByte( key[place], KeyForwardBytes[expandedPlace] );  break;
					case 2: KeyReverseInts[expandedReversePlace] = PutByteInInt( key, place, KeyReverseInts[expandedReversePlace] ); break;
					case 3: KeyReverseBytes[expandedReversePlace] = PutByteInByte( key[place], KeyReverseBytes[expandedReversePlace] ); break;
				}
				expandedPlace += ExpansionMultiplier;
				expandedReversePlace -= ExpansionMultiplier;
				keyChunk++;
				if( keyChunk > 3 ) keyChunk = 0;
			}

			// The header carries the length, the multiplier and the seed, and the pieces follow in
			// IF, BR, BF, IR order, which DemangleKey reads back by index.
			mangledPieces.Add(new int[]{ key.Length, ExpansionMultiplier, RandomSeed });
			mangledPieces.Add( KeyForwardInts );
			mangledPieces.Add( KeyReverseBytes );
			mangledPieces.Add( KeyForwardBytes );
			mangledPieces.Add( KeyReverseInts );

			return mangledPieces;
		}

		/// <summary>
		/// Mangle the bytes to makes it harder to suttle the values to find the original
		/// </summary>
		/// <param name="bytes"></param>
		/// <param name="mask"></param>
		/// <returns></returns>
		internal static byte[] MangleBytes( byte[] bytes, int mask )
		{
			// Get the mask's byte values
			byte[] maskBytes = new byte[4];
			// Mask bytes are taken low byte first; with mask 0x11223344, bytes 0 to 4 are XORed
			// with 0x44, 0x33, 0x22, 0x11 and then 0x44 again.
			maskBytes[0] = ( byte )( mask & 0x000000ff );
			maskBytes[1] = ( byte )( ( mask & 0x0000ff00 ) >> 8 );
			maskBytes[2] = ( byte )( ( mask & 0x00ff0000 ) >> 16 );
			maskBytes[3] = ( byte )( ( mask & 0xff000000 ) >> 24 );

			// Mask each byte 
			int maskByteCount = 0;
			byte[] newBytes = new byte[bytes.Length];
			for( int i=0; i<bytes.Length; ++i )
			{
				// Mask this byte
				newBytes[i] = ( byte )( bytes[i] ^ maskBytes[maskByteCount++] );
				if( maskByteCount > 3 )
				{
					maskByteCount = 0;
				}
			}
			return newBytes;
		}

		/// <summary>
		/// Each element is XORed with the whole mask; an empty array returns empty.
		/// </summary>
		internal static int[] MangleIntegers( int[] ints, int mask )
		{
			int[] newInts = new int[ints.Length];
			for( int i = 0; i < ints.Length; ++i )
			{
				newInts[i] = ints[i] ^ mask;
			}
			return newInts;
		}
	}
}
