using System.Windows;
using System.Windows.Threading;
using VdiClient.Core;
using VdiClient.Model;

namespace VdiClient;

internal enum CodeStep
{
    Done,
    Retry,
    Again,
    Restart,
}
