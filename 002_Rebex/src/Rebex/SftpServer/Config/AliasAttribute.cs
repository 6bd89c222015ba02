/*
 * Marks a field with a single-character alias, set only through the constructor.
 */
using System;

namespace Rebex.SftpServer.Config
{
    [AttributeUsage( AttributeTargets.Field )]
    class AliasAttribute : Attribute
    {
        public AliasAttribute( Char alias ) => Alias = alias;

        public Char Alias { get; private set; }
    }
}
