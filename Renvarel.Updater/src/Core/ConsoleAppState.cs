/*
 * Enumerates console application states: undefined, running, exiting and exited.
 */
using System.Security.Cryptography;
using Renvarel.Context;

namespace Renvarel.Core;

public enum ConsoleAppState
{
    Undefined,
    Running,
    Exiting,
    Exited,
}
