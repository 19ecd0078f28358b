// Plain stand-in for the Microsoft.Web.WebView2 package's WinForms control (see Core.cs). It paints the
// current document's title and address as plain text, so a screenshot shows which page a tab holds.
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        Task init; Uri source;
        public WebView2() { SetStyle(ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true); }

        public CoreWebView2 CoreWebView2 { get; private set; }
        /// <summary>
        /// The real control hands this colour to the engine as the page background; in this stub it
        /// only fills the painted area and decides whether the text is drawn black or white.
        /// </summary>
        public Color DefaultBackgroundColor { get; set; } = Color.White;
        /// <summary>
        /// This stub only stores the zoom, unlike the real control, which applies it to the page;
        /// nothing here reads it.
        /// </summary>
        public double ZoomFactor { get; set; } = 1;
        public event EventHandler<CoreWebView2InitializationCompletedEventArgs> CoreWebView2InitializationCompleted;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        /// <summary>Creates the CoreWebView2 once (default environment when null) and raises CoreWebView2InitializationCompleted.</summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null) { return init ?? (init = Initialize(environment)); }
        async Task Initialize(CoreWebView2Environment environment)
        {
            try { CoreWebView2 = new CoreWebView2(this, environment ?? await CoreWebView2Environment.CreateAsync()); }
            catch (Exception e) { init = null; CoreWebView2InitializationCompleted?.Invoke(this, new CoreWebView2InitializationCompletedEventArgs { InitializationException = e }); throw; }
            // The control hears the core first, so its own handlers run before those added later.
            CoreWebView2.NavigationStarting += (s, e) => NavigationStarting?.Invoke(this, e);
            CoreWebView2.NavigationCompleted += (s, e) => NavigationCompleted?.Invoke(this, e);
            CoreWebView2.SourceChanged += delegate { source = new Uri(CoreWebView2.Source); };
            CoreWebView2InitializationCompleted?.Invoke(this, new CoreWebView2InitializationCompletedEventArgs { IsSuccess = true });
            if (source != null) CoreWebView2.Navigate(source.AbsoluteUri);
        }
        /// <summary>Setting navigates (starting the core first when needed); reads the last committed address.</summary>
        public Uri Source
        {
            get { return source; }
            set
            {
                if (value == null || !value.IsAbsoluteUri) throw new ArgumentException("Only an absolute URI is allowed.", "Source");
                if (CoreWebView2 != null && (source == null || source.AbsoluteUri != value.AbsoluteUri)) CoreWebView2.Navigate(value.AbsoluteUri);
                source = value;
                if (init == null) EnsureCoreWebView2Async();
            }
        }
        public bool CanGoBack { get { return CoreWebView2 != null && CoreWebView2.CanGoBack; } }
        public bool CanGoForward { get { return CoreWebView2 != null && CoreWebView2.CanGoForward; } }
        public void GoBack() { CoreWebView2?.GoBack(); }
        public void GoForward() { CoreWebView2?.GoForward(); }
        public void Reload() { CoreWebView2?.Reload(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(DefaultBackgroundColor);
            if (CoreWebView2 == null) return;
            using (var ink = new SolidBrush(DefaultBackgroundColor.GetBrightness() < 0.5f ? Color.White : Color.Black))
            using (var big = new Font(Font.FontFamily, Font.Size * 1.6f, FontStyle.Bold))
            {
                e.Graphics.DrawString(CoreWebView2.DocumentTitle, big, ink, new RectangleF(16, 16, Math.Max(1, Width - 32), big.Height * 2));
                e.Graphics.DrawString(CoreWebView2.Source, Font, ink, new RectangleF(16, 24 + big.Height * 2, Math.Max(1, Width - 32), Font.Height * 3));
            }
        }
    }
}
