using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Windows;
using PrivoTra.Core;
using Windows.Media.Control;
using Windows.Storage.Streams;

namespace PrivoTra
{
    public partial class SmtcMonitor
    {
    }
}
