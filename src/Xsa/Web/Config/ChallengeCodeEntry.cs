using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;

namespace Xsa.Web.Config
{
	/// <summary>
	/// One live challenge code per configuration name, plus a static store of the two key pieces
	/// this class holds for each key name.
	/// </summary>
	internal sealed class ChallengeCodeEntry
	{
		#region Types
		/// <summary>
		/// Keeps HI and BF XORed with their own mask; AddValidator passes that mask back so
		/// DeMangleKeyPieces can undo it.
		/// </summary>
		internal class MangledKeyPieces
		{
			public MangledKeyPieces( string name, int keyMask, int[] key_hi, byte[] key_bf )
			{
				Name = name;
				KeyBF = KeyMangler.MangleBytes( key_bf, keyMask );
				KeyHI = KeyMangler.MangleIntegers( key_hi, keyMask );
				KeyMask = keyMask;
			}

			internal string Name { get; private set; }
			internal int KeyMask { get; private set; }
			internal int[] KeyHI { get; private set; }
			internal byte[] KeyBF { get; private set; }
		}
		#endregion

		#region Members
		private static Dictionary<string, MangledKeyPieces> m_keys = new Dictionary<string, MangledKeyPieces>();
		private const double ExpirationPeriod = 15; // In Minutes
		#endregion

		#region Fields
		private string _name;
		private uint _code;
		private DateTime _lastGenerateTime;
		#endregion

		#region Constructor
		public ChallengeCodeEntry( string name )
		{
			_name = name;
			// Start the first period
			GenerateChallengeCode();
		}
		#endregion

		#region Public Methods
		public uint GenerateChallengeCode()
		{
			// Start another period
			_lastGenerateTime = System.DateTime.Now;

			// Make a un-repetative random number not zero
			byte[] randomBytes = new byte[4];
			uint code;
			using( RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider() )
			{
				do
				{
					rng.GetBytes( randomBytes );
					// The top bit is cleared so the code stays within 0..Int32.MaxValue; 0 and
					// Int32.MaxValue are drawn again.
					code = BitConverter.ToUInt32( randomBytes, 0 ) & 0x7FFFFFFF;
				} while( code == 0 || code == Int32.MaxValue );
			}
			_code = code;

			return _code;
		}
		#endregion

		#region Properties
		public uint ChallengeCode
		{
			get
			{
				return _code;
			}
		}

		public bool IsExpired
		{
			get
			{
				// Uses local clock time, so a clock change can shorten or stretch the period.
				double period = ( DateTime.Now - _lastGenerateTime ).TotalMinutes;
				return period > ExpirationPeriod;
			}
			internal set
			{
				// Setting true pushes the start back 16 minutes so the entry reads as expired;
				// setting false does nothing.
				if( value && ! IsExpired )
				{
					_lastGenerateTime = System.DateTime.Now.Subtract( new System.TimeSpan( 0, (int)Math.Round( ExpirationPeriod ) + 1, 0 ) );

				}
			}
		}

		internal string Name
		{
			get
			{
				return _name;
			}
		}

		internal DateTime ExpirationTime
		{
			get
			{
				return _lastGenerateTime.AddMinutes( ExpirationPeriod );
			}
		}
		#endregion

		#region Static Methods
		/// <summary>
		/// Add the key pieces for this name
		/// </summary>
		/// <param name="name"></param>
		/// <param name="key_hi"></param>
		/// <param name="key_bf"></param>
		internal static void AddKey( string name, int keyMask, int[] key_hi, byte[] key_bf )
		{
			// If it already exists, then leave
			if( m_keys.ContainsKey( name ) )
			{
				// The first pieces added for a name win; later calls are ignored.
				return;
			}
			// Add it
			m_keys.Add( name, new MangledKeyPieces( name, keyMask, key_hi, key_bf ) );
		}

		/// <summary>
		/// Is this name a valid key.
		/// </summary>
		/// <param name="name"></param>
		/// <returns></returns>
		private static bool IsValidKey( string name )
		{
			return m_keys.ContainsKey( name );
		}

		/// <summary>
		/// Get the Key Mask
		/// </summary>
		/// <param name="name">Name of the key</param>
		/// <returns>The Key Mask or zero if the key does not exist</returns>
		internal static int GetKeyMask( string name )
		{
			if( ! IsValidKey( name ) )
			{
				return 0;
			}
			return m_keys[name].KeyMask;
		}

		/// <summary>
		/// Get the HI key piece of this key
		/// </summary>
		/// <param name="name">Name of the key</param>
		/// <returns>The key piece or null if the key does not exist</returns>
		internal static int[] GetKeyHI( string name )
		{
			if( !IsValidKey( name ) )
			{
				return null;
			}
			return m_keys[name].KeyHI;
		}

		/// <summary>
		/// Get the BF key piece of this key
		/// </summary>
		/// <param name="name">Name of the key</param>
		/// <returns>The key piece or null if the key does not exist</returns>
		internal static byte[] GetKeyBF( string name )
		{
			if( !IsValidKey( name ) )
			{
				return null;
			}
			return m_keys[name].KeyBF;
		}

		/// <summary>
		/// Do we have the key?
		/// </summary>
		/// <param name="name">Name of the key to find</param>
		/// <returns>Whether or not we have the key</returns>
		internal static bool KeyExists( string name )
		{
			return m_keys.ContainsKey( name );
		}

		/// <summary>
		/// Return a list of all keys
		/// </summary>
		/// <returns>A list of all keys</returns>
		internal static string[] KeyNames
		{
			get
			{
				return m_keys.Keys.ToArray();
			}
		}

		/// <summary>
		/// Returns 0 for blank or non-numeric text; 0 is never issued as a challenge code.
		/// </summary>
		public static uint ParseCode( string codeText )
		{
			if( string.IsNullOrWhiteSpace( codeText ) )
			{
				Trace.WriteLine( "ParseCode() Cannot parse a null/empty string", "ChallengeCodeEntry" );
				return 0;
			}

			uint code = 0;
			if( !UInt32.TryParse( codeText, out code ) )
			{
				Trace.WriteLine( string.Format( "ParseCode() Failed to parse '{0}' as a uing", codeText ), "ChallengeCodeEntry" );
				return 0;
			}

			return code;
		}
		#endregion

		#region System.Object
		/// <summary>
		/// Text version of this object
		/// </summary>
		/// <returns>Text values of the member Name, Code and IsExpired</returns>
		public override string ToString()
		{
			return string.Format( "{0}: {1}{2}", _name, _code, IsExpired ? " Expired" : "" );
		}
		#endregion

	}
}
