using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;

namespace Xsa.Web.Config
{
	/// <summary>
	/// Every caller up the stack must be signed with this public key or the runtime throws a
	/// SecurityException before any member runs.
	/// </summary>
	[System.Security.Permissions.StrongNameIdentityPermission( System.Security.Permissions.SecurityAction.Demand, PublicKey =AuthenticationService.DemandedPublicKey )]
	sealed internal class AuthenticationService
	{
		#region Constants
		internal const string DemandedPublicKey = "002400000480000094000000060200000024000052534131000400000100010009CC3AB8C381230F123E1F483D3AC8483AB6755F7DA0B0567F88450FF10CB8BC9F77A7755C624CE3A0D7298CE6ABE2B63E0F2A05B6FBEAA719850978599F0C3D9854E51DDD8D91C954DB1EAE2C3A172F8598E4F7C91AC36B55619A0DABDD3C2615E93E98306634960D5FE11D09E0C7658A82F6C7423988896C6990B4E1CBDAA8";
		const int HashCodeSize = 20;
		/// <summary>
		/// A fresh random mask per process, so key pieces held in memory differ from run to run;
		/// every piece masked with it must be unmasked with the same value.
		/// </summary>
		static int _keyMask = KeyMangler.GenericRandomSequence.Next();
		#endregion

		/// <summary>
		/// Instance for Singleton
		/// </summary>
		private static AuthenticationService _instance = new AuthenticationService();

		/// <summary>
		/// Hash table of HMACSHA1 values, keyed by validator name
		/// </summary>
		private Dictionary<string, System.Security.Cryptography.HMACSHA1> _validatorTable = new Dictionary<string,HMACSHA1>();

		/// <summary>
		/// Lock object for multi thread access
		/// </summary>
		private Object _stateLock = new Object();
		
		/// <summary>
		/// List of all cached ChallengeCodes
		/// </summary>
		private SortedDictionary<string, ChallengeCodeEntry> _processChallengeCodes = new SortedDictionary<string,ChallengeCodeEntry>();
			
		/// <summary>
		/// Secured key for validating to the service
		/// </summary>
		static Dictionary<string, KeyEntry> _keys = new Dictionary<string, KeyEntry>();
		/// <summary>
		/// Holds the two key pieces that live on this side, stored XORed with _keyMask; the other
		/// pieces come from ChallengeCodeEntry and the caller.
		/// </summary>
		private class KeyEntry
		{
			/// <summary>
			/// This is the original key.
			/// There is no reason to store this after the HMACSHA1 values are instantiated.
			/// We will null this value when the HMACSHA1 is created. 
			/// </summary>
			internal byte[] Key;
			internal int[] KeyIF;
			internal byte[] KeyBR;
			private string Name;

			public KeyEntry( string name, int[] keyIF, byte[] keyBR )
			{
				Name = name;
				// MangleIntegers copies into a new array, so the caller's arrays are never
				// changed.
				KeyIF = KeyMangler.MangleIntegers( keyIF, _keyMask );
				KeyBR = KeyMangler.MangleBytes( keyBR, _keyMask );
			}

			public override string ToString()
			{
				return Name;
			}

		}

		/// <summary>
		/// String names of all the Keys
		/// </summary>
		internal static string[] KeyNames
		{
			get
			{
				return _keys.Keys.ToArray();
			}
		}

		/// <summary>
		/// Hide the Singleton object
		/// </summary>
		private AuthenticationService() { }

		/// <summary>
		/// Singleton object
		/// </summary>
		public static AuthenticationService Instance
		{
			// Built with the class's statics, so two threads arriving first together get the same
			// instance.
			get
			{
				if( _instance == null )
				{
					_instance = new AuthenticationService();
				}
				return _instance;
			}
		}

		/// <summary>
		/// Add a key entry if it does not exist yet
		/// </summary>
		internal static void AddKey( string name, int[] keyIF, byte[] keyBR )
		{
			// A name added twice keeps its first pieces; later pieces for it are ignored with no
			// error.
			if( ! _keys.ContainsKey( name ) )
			{
				_keys.Add( name, new KeyEntry( name, keyIF, keyBR ) );
			}
		}

		/// <summary>
		/// Check for a KeyEntry name
		/// </summary>
		/// <param name="name"></param>
		/// <returns></returns>
		internal static bool HasKeyEntry( string name )
		{
			return _keys.ContainsKey( name );
		}

		/// <summary>
		/// Does a validator exist
		/// </summary>
		/// <param name="name"></param>
		/// <returns></returns>
		internal bool HasValidator( string name )
		{
			return _validatorTable.ContainsKey( name );
		}

		/// <summary>
		/// Add a new validator
		/// </summary>
		/// <param name="name">The name of the key</param>
		internal void AddValidator( string name, int[] keyIR )
		{
			// The caller's piece is masked before the checks so the plain value is not kept longer
			// than this call.
			int[] MangledKey_Ir = KeyMangler.MangleIntegers( keyIR, _keyMask );

			// Check for the matching key
			if( _validatorTable.ContainsKey( name ) )
			{
				// The validator already exists
				return;
			}

			// Check for the matching ChallengeCode key
			// it has the last 2 of the key pieces
			if( ! ChallengeCodeEntry.KeyExists( name ) )
			{
				// No challenge code key exists with that name
				return;
			}			

			// De-mangle the "Key" for this process
			DeMangleKeyPieces( name, ChallengeCodeEntry.GetKeyHI( name ), ChallengeCodeEntry.GetKeyBF( name ), ChallengeCodeEntry.GetKeyMask( name ), MangledKey_Ir );

			// Create the SHA1 for it.
			// This will null the Key in the _key[] object.
			InstantiateSHA1( name );
		}

		/// <summary>
		/// The names of all the validators
		/// </summary>
		internal string[] ValidatorNames
		{
			get
			{
				return _validatorTable.Keys.ToArray();
			}
		}

		/// <summary>
		/// Builds the HMAC once from the rebuilt key, then drops the key bytes; it does nothing if
		/// DeMangleKeyPieces left no key.
		/// </summary>
		private void InstantiateSHA1( string name )
		{
			if( !_keys.ContainsKey( name ) || _keys[name].Key == null )
			{
				return;
			}

			// Key is stored masked with _keyMask, so it is unmasked here just for the HMAC
			// constructor.
			_validatorTable.Add( name, new HMACSHA1( KeyMangler.MangleBytes( _keys[name].Key, _keyMask ) ) );

			// Null this out, as we really don't need it, but is in the app domain memory
			_keys[name].Key = null;
		}

		/// <summary>
		/// Unmasks every piece back to the values MangleKey produced, in the exact list order
		/// DemangleKey reads: size info, forward ints, reverse bytes, forward bytes, reverse ints.
		/// </summary>
		private void DeMangleKeyPieces( string name, int[] keyHI, byte[] keyBF, int keyMask, int[] keyIR )
		{
			if( !_keys.ContainsKey(name) )
			{
				return;
			}

			List<object> keyPiecesMangled = new List<object>();

			// Load the key pieces in order
			keyPiecesMangled.Add( KeyMangler.MangleIntegers( keyHI, keyMask ) );
			// KeyIF and KeyBR were masked with _keyMask in KeyEntry, and keyIR in AddValidator, so
			// XOR with the same mask restores them.
			keyPiecesMangled.Add( KeyMangler.MangleIntegers( _keys[name].KeyIF, _keyMask ) );
			keyPiecesMangled.Add( KeyMangler.MangleBytes( _keys[name].KeyBR, _keyMask ) );
			keyPiecesMangled.Add( KeyMangler.MangleBytes( keyBF, keyMask ) );
			keyPiecesMangled.Add( KeyMangler.MangleIntegers( keyIR, _keyMask ) );

			// De-mangle the key
			_keys[name].Key = KeyMangler.MangleBytes( KeyDemangler.DemangleKey( keyPiecesMangled ), _keyMask );
		}

		/// <summary>
		/// Creates a ChallengeCode for the specified configuration
		/// This starts a 15 minute period where the challenge code can be used.
		/// </summary>
		/// <param name="procConfigName">String name of the configuration</param>
		/// <returns>The challenge code for this configuration</returns>
		[System.Security.Permissions.StrongNameIdentityPermission( System.Security.Permissions.SecurityAction.Demand, PublicKey = AuthenticationService.DemandedPublicKey )]
		public uint GenerateChallengeCode( string procConfigName )
		{
			// Written under the lock and returned after it, so the caller gets the code made by
			// this call even if another thread renews the entry straight after.
			uint thisCode = 0;

			lock( _stateLock )
			{
				ChallengeCodeEntry cVal;
				if( _processChallengeCodes.ContainsKey( procConfigName ) )
				{
					cVal = _processChallengeCodes[procConfigName];
				}
				else
				{
					cVal = new ChallengeCodeEntry( procConfigName );
					_processChallengeCodes.Add( procConfigName, cVal );
				}
				// Asking again for a known configuration makes a new code and restarts the 15
				// minute period, so the earlier code stops matching.
				thisCode = cVal.GenerateChallengeCode();
			}
			return thisCode;
		}

		/// <summary>
		/// Determines if a authorization code is valid
		/// </summary>
		/// <param name="procConfigName">String name of the configuration</param>
		/// <param name="authCode">Authorization code sent in for validation</param>
		/// <returns>If the authorization code is valid or not</returns>
		[System.Security.Permissions.StrongNameIdentityPermission( System.Security.Permissions.SecurityAction.Demand, PublicKey = AuthenticationService.DemandedPublicKey )]
		public bool ValidateAuthorizationCode( string procConfigName, uint authCode, string validatorName )
		{

			// The table is read under the same lock that GenerateChallengeCode adds to it with.
			lock( _stateLock )
			{
				if( ! _processChallengeCodes.ContainsKey( procConfigName ) )
				{
					return false;
				}
				ChallengeCodeEntry cVal = _processChallengeCodes[procConfigName];
				// Expiry is checked before hashing, so an old code fails even with a correct hash.
				if( cVal.IsExpired)
				{
					return false;
				}

				// Generate the auth code
				uint validateAuthCode = this.GenerateAuthCode( procConfigName, cVal.ChallengeCode, validatorName );

				// See if they match; an unknown validator never matches, although its expected code is 0
				return HasValidator( validatorName ) && ( authCode == validateAuthCode );
			}
		}

		/// <summary>
		/// Determines if a authorization code is valid
		/// </summary>
		/// <param name="procConfigName">String name of the configuration</param>
		/// <param name="authCode">Authorization code sent in for validation</param>
		/// <returns>If the authorization code is valid or not</returns>
		[System.Security.Permissions.StrongNameIdentityPermission( System.Security.Permissions.SecurityAction.Demand, PublicKey = AuthenticationService.DemandedPublicKey )]
		internal bool ValidateAuthorizationCode( string procConfigName, string authCode, string validatorName )
		{
			// Text that is blank or not a uint parses to 0, which fails unless the validator's hash
			// truly is 0.
			return ValidateAuthorizationCode( procConfigName, ChallengeCodeEntry.ParseCode( authCode ), validatorName );
		}


		/// <summary>
		/// Generate the authocode value
		/// </summary>
		/// <param name="procConfigName">Name of the process configuration</param>
		/// <param name="challenge">Transient value that expires in a short time period</param>
		/// <param name="validatorName">Name of the validator that was previously configured</param>
		/// <returns>A hash value for this challenge code</returns>
		[System.Security.Permissions.StrongNameIdentityPermission( System.Security.Permissions.SecurityAction.Demand, PublicKey = AuthenticationService.DemandedPublicKey )]
		public uint GenerateAuthCode( string procConfigName, uint challenge, string validatorName )
		{
			// Unknown validator
			if( ! _validatorTable.ContainsKey( validatorName ) )
			{
				// 0 also stands for "no validator", so callers cannot tell that from a hash that
				// truly ends in four zero bytes.
				return 0;
			}

			// Get the machine name
			string machineName = Environment.MachineName;

			// Build the string we want to hash
			string ToBeHashed = string.Format( "{0},{1},{2:0000000000}", machineName, procConfigName, challenge );

			// Hash to convert it to; the HMAC is shared and not thread safe, so one hash at a time
			byte[] hash;
			lock( _stateLock )
			{
				hash = _validatorTable[validatorName].ComputeHash( Encoding.Unicode.GetBytes( ToBeHashed ) );
			}

			// Return the hash code
			uint authcode = 0;
			// Takes the last 4 of the 20 HMAC-SHA1 bytes, big-endian: byte 16 shifts 24 bits and
			// byte 19 shifts 0.
			for( int i = 16; i < HashCodeSize; ++i )
			{
				authcode |= ( ( uint )hash[i] << ( ( HashCodeSize - 1 - i ) * 8 ) );
			}

			return authcode;
		}

		internal ChallengeCodeEntry[] ChallengeCodeStatus
		{
			get
			{
				return _processChallengeCodes.Values.ToArray();
			}
		}

		/// <summary>
		/// Does a match exist
		/// </summary>
		/// <param name="procConfigName"></param>
		/// <returns></returns>
		internal bool HasChallengeCode( string procConfigName )
		{
			return _processChallengeCodes.ContainsKey( procConfigName );
		}

	}
}
