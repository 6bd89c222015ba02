/*
 * Attaches a single-character alias to a field; the value is fixed at construction.
 */
using System;

namespace Rebex.SftpServer.Config
{
    [AttributeUsage(AttributeTargets.Field)]
    internal class AliasAttribute : Attribute
    {
        public AliasAttribute(char alias)
        {
            Alias = alias;
        }

        public char Alias { get; private set; }
    }
}
