/*
 * Converts an algorithm, salt, hash and salt order to and from one dollar-separated string:
 * algorithm name, Base64 salt, Base64 hash, then optionally the salt order as an integer.
 * ParseHash accepts three or four fields and checks the algorithm against SupportedHashAlgorithms,
 * while ToString always writes all four fields.
 */
using System;
using System.Linq;
using Rebex.Security.Cryptography;

namespace Rebex.SftpServer.Config
{
    static class HashSerializer
    {
        public static readonly HashingAlgorithmId[] SupportedHashAlgorithms =
            {
                HashingAlgorithmId.SHA256,
                HashingAlgorithmId.SHA384,
                HashingAlgorithmId.SHA512
            };

        /// <summary>
        /// A three-field string carries no salt order and is read as SaltThenPassword; bad Base64
        /// or a non-integer fourth field throws from the conversion calls.
        /// </summary>
        public static (HashingAlgorithmId algorithmId, byte[] salt, byte[] hash, SaltOrder saltOrder) ParseHash( string? hash )
        {
            if( string.IsNullOrWhiteSpace( hash ) ) throw new ArgumentNullException( nameof(hash) );

            var elements = hash.Split( '$' );
            int hashElementCount = elements.Length;

            switch( hashElementCount )
            {
                case 3: return ( GetHashingAlgorithm( elements[0] ), Convert.FromBase64String( elements[1] ), Convert.FromBase64String( elements[2] ), SaltOrder.SaltThenPassword );
                case 4: return ( GetHashingAlgorithm( elements[0] ), Convert.FromBase64String( elements[1] ), Convert.FromBase64String( elements[2] ), (SaltOrder) int.Parse( elements[3] ) );
            }

            throw new ArgumentException( "Hash format is invalid." );
        }

        public static string? ToString( HashingAlgorithmId algorithmId, byte[] salt, byte[] hash, SaltOrder saltOrder )
        {
            // A null hash yields null rather than a string, and it is checked before salt.
            if( hash is null ) return null;
            if( salt is null ) throw new ArgumentNullException( nameof(salt) );

            return $"{algorithmId}${Convert.ToBase64String( salt )}${Convert.ToBase64String( hash )}${(int) saltOrder}";
        }

        private static HashingAlgorithmId GetHashingAlgorithm( string id )
        {
            // Matching ignores case, so "sha256" parses; an unknown name throws ArgumentException,
            // while a known but unlisted algorithm throws NotSupportedException.
            if( !Enum.TryParse( id, true, out HashingAlgorithmId algorithmId ) ) throw new ArgumentException( "Hashing function " + id + " is not supported." );
            if( !SupportedHashAlgorithms.Contains( algorithmId ) ) throw new NotSupportedException( $"Hashing function {algorithmId} is not supported." );
            return algorithmId;
        }
    }
}
