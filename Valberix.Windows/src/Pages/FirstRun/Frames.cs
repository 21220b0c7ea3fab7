using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Composition;
using Microsoft.UI.Composition.SystemBackdrops;
using Valberix.Core;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Numerics;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.Graphics;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;
using Windows.UI;
using WinRT.Interop;
using XamlStyle = Microsoft.UI.Xaml.Style;
using Shapes = Microsoft.UI.Xaml.Shapes;

namespace Valberix.Windows.Pages.FirstRun;

/// <summary>
/// One owner of <see cref="Microsoft.UI.Xaml.Media.CompositionTarget.Rendering"/>
/// for the whole page. Each frame passes the seconds since the first frame
/// to the tick; the handler detaches as soon as the tick asks for no
/// further frame.
/// </summary>
internal sealed class Frames
{
    readonly Func<double, bool> tick;
    readonly Stopwatch clock = new();
    bool running;
    bool begun;

    public Frames(Func<double, bool> tick)
    {
        this.tick = tick;
    }

    public bool Running => running;

    /// <summary>Restarts the clock from the next frame and attaches the
    /// handler if it is not already attached.</summary>
    public void Start()
    {
        // Clearing begun makes the first frame after Start restart the clock. The first tick then
        // sees close to zero, however long the wait for that frame.
        begun = false;
        clock.Restart();
        // Already attached: only the time base restarts. Attaching again would call tick twice per
        // frame.
        if (running)
        {
            return;
        }
        running = true;
        Microsoft.UI.Xaml.Media.CompositionTarget.Rendering += Rendering;
    }

    /// <summary>Detaches the handler immediately.</summary>
    public void Stop()
    {
        // Safe to call repeatedly; detaching an unattached handler is skipped.
        if (!running)
        {
            return;
        }
        running = false;
        Microsoft.UI.Xaml.Media.CompositionTarget.Rendering -= Rendering;
    }

    void Rendering(object? sender, object e)
    {
        if (!begun)
        {
            begun = true;
            clock.Restart();
        }
        // Returning false detaches the handler, and no further ticks come until Start is called
        // again.
        if (!tick(clock.Elapsed.TotalSeconds))
        {
            Stop();
        }
    }
}
