/*
 * Declares the CodeStep enum with four values: Done, Retry, Again, Restart.
 */
using System.Windows;
using System.Windows.Threading;
using VdiClient.Core;

namespace VdiClient;

internal enum CodeStep
{
    Done,
    Retry,
    Again,
    Restart,
}
