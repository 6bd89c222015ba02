/*
 * Parameterless ApplicationException subtype that carries no message or data of its own.
 */
using System;

namespace Rebex.SftpServer.Users
{
    internal class UserAlreadyExistsException : ApplicationException
    {
        public UserAlreadyExistsException()
        {
        }
    }
}
