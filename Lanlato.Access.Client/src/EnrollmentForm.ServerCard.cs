/*
 * Shows one remote-desktop resource as a card on the enrollment form, together with a display-name
 * parser, small catalogue records and a rolling traffic history. The form feeds cumulative byte
 * counters into TrafficHistory.Observe, then passes that history to ServerCard.UpdateState; a null
 * history means the resource is not connected. UpdateState swaps the Connect and Disconnect
 * buttons and only repaints when the state text, byte totals or level history actually change.
 * OnLayout places both buttons at the same right-aligned bounds, and OnPaint draws the card,
 * accent bar, monitor icon, texts and a seven-bar activity chart beneath the button.
 */
using System.Net;
using Lanlato.Access.Core;
using Lanlato.Agent.Windows;

namespace Lanlato.Access.Client;

internal sealed partial class EnrollmentForm : Form
{
    private sealed partial record ResourceItem
    {
        public string Hostname
        {
            get
            {
                var name = Value.DisplayName;
                var separator = name.LastIndexOf('#');
                if (separator <= 0 || !IPAddress.TryParse(name.Substring(separator + 1), out _))
                    return name;
                return name.Substring(0, separator);
            }
        }

        /// <summary>
        /// A null PersonalName interpolates as empty text, so TrimStart removes the leading space
        /// that would otherwise remain.
        /// </summary>
        public override string ToString() => $"{PersonalName} {Value.DisplayName} — RDP/{Value.TcpPort}".TrimStart();
    }

    private sealed record CatalogueGroup(string Id, string Name);

    /// <summary>
    /// Both members are nullable, so a drag value can name a server, a group, or neither.
    /// </summary>
    private sealed record CatalogueDrag(Guid? ServerId, string? GroupId);

    private sealed class TrafficHistory
    {
        /// <summary>
        /// Previous cumulative counters; Observe subtracts them from the next sample to get the
        /// bytes moved in between.
        /// </summary>
        public AccessClientTrafficSample? Sample { get; private set; }
        private long observedAt;
        private string? path;
        /// <summary>
        /// Seven activity levels from 0 to 10, oldest at index 0 and newest at the last index;
        /// OnPaint draws one bar per slot.
        /// </summary>
        public int[] Levels { get; } = new int[7];

        /// <summary>
        /// Only "direct" and "relay" map to text; any other path, including null, yields null so
        /// StateText falls back to the generic connected label.
        /// </summary>
        public string? ConnectionType => path switch
        {
            "direct" => UiText.Get("PeerToPeerTunnel"),
            "relay" => UiText.Get("RelayedTunnel"),
            _ => null,
        };

        /// <summary>
        /// Appends one level per call, using the time since the previous call, and then stores this
        /// sample, path and timestamp as the baseline for the next call.
        /// </summary>
        public void Observe(AccessClientTrafficSample? sample, string? observedPath)
        {
            var now = System.Diagnostics.Stopwatch.GetTimestamp();
            var level = 0;
            // A missing sample on either side, or a counter that went backwards, means no valid
            // rate can be computed, so the whole history is cleared and the newest slot becomes 0.
            if (sample is null || Sample is null || sample.ReceivedBytes < Sample.ReceivedBytes || sample.SentBytes < Sample.SentBytes)
                Array.Clear(Levels);
            else
            {
                // Sent and received deltas are summed and divided by the elapsed seconds, with a
                // floor of half a second so two calls in quick succession cannot produce a huge
                // rate.
                var bytesPerSecond = ((double)(sample.ReceivedBytes - Sample.ReceivedBytes) + (double)(sample.SentBytes - Sample.SentBytes))
                    / Math.Max(.5, System.Diagnostics.Stopwatch.GetElapsedTime(observedAt, now).TotalSeconds);
                if (bytesPerSecond > 0)
                    level = Math.Min(10, 1 + (int)Math.Log2(1 + bytesPerSecond / 128));
                // Shifts every level one slot left, dropping the oldest, so the newest can take
                // the last slot.
                Array.Copy(Levels, 1, Levels, 0, Levels.Length - 1);
            }
            Levels[^1] = level;
            Sample = sample;
            path = observedPath;
            // Stopwatch ticks, read back by GetElapsedTime on the next call.
            observedAt = now;
        }
    }

    private sealed class ServerCard : Panel
    {
        private readonly Button connect;
        private readonly Button disconnect;
        private readonly Font titleFont = new("Segoe UI", 11F, FontStyle.Bold);
        private readonly Font detailFont = new("Segoe UI", 9F);
        /// <summary>
        /// Last values that caused a repaint; UpdateState compares against them to skip redundant
        /// Invalidate calls during polling.
        /// </summary>
        private string? paintedState;
        private long? paintedSent;
        private long? paintedReceived;
        private int paintedLevels;
        private bool actionEnabled = true;
        /// <summary>
        /// Non-null exactly while the resource is connected; it drives button visibility, colours
        /// and the traffic chart.
        /// </summary>
        private TrafficHistory? traffic;
        private bool problem;
        private bool selected;
        private bool hovered;

        public ServerCard(ResourceItem item)
        {
            connect = new LanlatoRoundedButton { Name = "connectResource", Text = UiText.Get("Connect") };
            // Disconnect starts hidden because a new card has no traffic history and so counts as
            // not connected.
            disconnect = new LanlatoRoundedButton { Name = "disconnectResource", Text = UiText.Get("Disconnect"), Visible = false };
            Item = item;
            AccessibleName = item.PersonalName ?? item.Hostname;
            AccessibleRole = AccessibleRole.ListItem;
            SetStyle(ControlStyles.Selectable | ControlStyles.StandardDoubleClick, true);
            DoubleBuffered = true;
            TabStop = false;
            Dock = DockStyle.Top;
            Height = Scale(100);
            Margin = new Padding(1, 0, 3, 5);
            LanlatoBrand.StyleButton(connect, true, false);
            LanlatoBrand.StyleButton(disconnect, true, true);
            foreach (var button in new[] { connect, disconnect })
            {
                button.AutoSize = false;
                // Combines the button text with the card's name so screen readers can tell apart
                // the buttons of different cards.
                button.AccessibleName = $"{button.Text} · {AccessibleName}";
                button.MouseEnter += (_, _) => SetHover(true);
                // Leaving a button can mean returning to the card itself, so the pointer position
                // is checked instead of simply clearing the hover.
                button.MouseLeave += (_, _) => UpdateHover();
            }
            connect.Click += (_, _) => ConnectRequested?.Invoke(this, EventArgs.Empty);
            disconnect.Click += (_, _) => DisconnectRequested?.Invoke(this, EventArgs.Empty);
            Controls.AddRange(new Control[] { connect, disconnect });
        }

        public ResourceItem Item { get; }
        public event EventHandler? ConnectRequested;
        public event EventHandler? DisconnectRequested;

        public void SetSelected(bool value)
        {
            selected = value;
            Invalidate();
        }

        /// <summary>
        /// Call on every refresh; a null history marks the card as disconnected, and enabled
        /// applies to both action buttons.
        /// </summary>
        public void UpdateState(TrafficHistory? history, bool connectionProblem, bool enabled)
        {
            var connected = history is not null;
            var controlsChanged = connected != (traffic is not null);
            var layoutChanged = controlsChanged || problem != connectionProblem;
            traffic = history;
            problem = connectionProblem;
            if (controlsChanged)
            {
                // If the button that holds focus is about to be hidden, focus moves to the card so
                // keyboard focus does not stay on an invisible control.
                if (connected && connect.Focused || !connected && disconnect.Focused)
                    Focus();
                connect.Visible = !connected;
                disconnect.Visible = connected;
            }
            if (actionEnabled != enabled)
            {
                actionEnabled = enabled;
                connect.Enabled = disconnect.Enabled = enabled;
            }
            var currentState = StateText;
            var sent = history?.Sample?.SentBytes;
            var received = history?.Sample?.ReceivedBytes;
            // Fingerprint of the level history in base 17; since each level is at most 10 the
            // digits never carry, and the largest value (about 256 million) fits in an int, so
            // different histories give different hashes.
            var levelHash = 0;
            if (history is not null)
                foreach (var level in history.Levels)
                    levelHash = levelHash * 17 + level;
            // A change in the problem flag alone also forces a repaint, because it changes the
            // accent colour and the state text.
            if (layoutChanged || paintedState != currentState || paintedSent != sent || paintedReceived != received || paintedLevels != levelHash)
            {
                paintedState = currentState;
                paintedSent = sent;
                paintedReceived = received;
                paintedLevels = levelHash;
                AccessibleDescription = currentState;
                Invalidate();
            }
        }

        /// <summary>
        /// Precedence: the tunnel type when known, then "Connected", then the problem text, then
        /// "ServerAvailable".
        /// </summary>
        private string StateText => traffic?.ConnectionType
            ?? UiText.Get(traffic is not null ? "Connected" : problem ? "ServerConnectionProblem" : "ServerAvailable");

        /// <summary>
        /// Converts 96-DPI design pixels to device pixels; at 144 DPI, Scale(100) returns 150.
        /// </summary>
        private int Scale(int value) => (int)Math.Round(value * DeviceDpi / 96D);

        protected override void OnDpiChangedAfterParent(EventArgs e)
        {
            base.OnDpiChangedAfterParent(e);
            // The height was set from the old DPI in the constructor, so it is recomputed and the
            // buttons are laid out again.
            Height = Scale(100);
            PerformLayout();
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            var preferred = Math.Max(
                connect.GetPreferredSize(Size.Empty).Width,
                disconnect.GetPreferredSize(Size.Empty).Width);
            // The width is the larger of 142 scaled pixels and the widest button text plus 10, so
            // swapping Connect for Disconnect never moves the edge that limits the text.
            var width = Math.Max(Scale(142), preferred + Scale(10));
            // Right-aligned 14 scaled pixels from the edge and 19 from the top; both buttons share
            // these bounds and only their visibility differs.
            var bounds = new Rectangle(ClientSize.Width - width - Scale(14), Scale(19), width, Scale(34));
            if (connect.Bounds != bounds)
                connect.Bounds = bounds;
            if (disconnect.Bounds != bounds)
                disconnect.Bounds = bounds;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Clicking anywhere on the card focuses it, which triggers a repaint that draws the
            // focus rectangle.
            Focus();
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            // A left double-click acts as Connect only while disconnected and while the action is
            // enabled, matching what the visible button would allow.
            if (e.Button == MouseButtons.Left && traffic is null && connect.Enabled)
                ConnectRequested?.Invoke(this, EventArgs.Empty);
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);
            SetHover(true);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            UpdateHover();
        }

        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);
            Invalidate();
        }

        protected override void OnLostFocus(EventArgs e)
        {
            base.OnLostFocus(e);
            Invalidate();
        }

        /// <summary>
        /// Hover is true only while the cursor is inside the card's client area, including when it
        /// is over a child button.
        /// </summary>
        private void UpdateHover() => SetHover(ClientRectangle.Contains(PointToClient(MousePosition)));

        private void SetHover(bool value)
        {
            if (hovered == value)
                return;
            hovered = value;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Below this size the layout offsets would overlap, so nothing custom is drawn.
            if (ClientSize.Width < Scale(140) || ClientSize.Height < Scale(50))
                return;
            var contrast = SystemInformation.HighContrast;
            // The bottom inset leaves room for the shadow, which is offset 2 scaled pixels
            // downward.
            var rect = new Rectangle(1, 1, ClientSize.Width - 3, ClientSize.Height - Scale(4));
            var selectedContrast = contrast && selected;
            var foreground = selectedContrast ? SystemColors.HighlightText : LanlatoBrand.Ink;
            var detailColor = selectedContrast ? foreground : LanlatoBrand.Muted;
            var accentColor = selectedContrast ? foreground : traffic is not null ? LanlatoBrand.Success : problem ? LanlatoBrand.Attention : LanlatoBrand.Neutral;
            // Fill precedence: high-contrast selection, then the high-contrast window colour, then
            // selected, then hovered, then the normal card colour.
            var fill = selectedContrast ? SystemColors.Highlight : contrast ? SystemColors.Window : selected ? Color.FromArgb(255, 251, 241) : hovered ? Color.FromArgb(249, 250, 252) : LanlatoBrand.Card;
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            if (!contrast)
            {
                var shadow = rect;
                shadow.Offset(0, Scale(2));
                using var shadowBrush = new SolidBrush(Color.FromArgb(15, LanlatoBrand.Neutral));
                using var shadowPath = LanlatoBrand.RoundedRectangle(shadow, Scale(10));
                e.Graphics.FillPath(shadowBrush, shadowPath);
            }
            using var path = LanlatoBrand.RoundedRectangle(rect, Scale(10));
            using var border = new Pen(selected ? LanlatoBrand.Gold : LanlatoBrand.Border);
            using var brush = new SolidBrush(fill);
            using var accent = new SolidBrush(accentColor);
            e.Graphics.FillPath(brush, path);
            e.Graphics.DrawPath(border, path);
            using (var bar = LanlatoBrand.RoundedRectangle(new Rectangle(rect.Left + Scale(4), rect.Top + Scale(13), Scale(3), rect.Height - Scale(26)), Scale(2)))
                e.Graphics.FillPath(accent, bar);
            var iconRect = new Rectangle(rect.Left + Scale(15), rect.Top + Scale(13), Scale(34), Scale(34));
            using var iconPath = LanlatoBrand.RoundedRectangle(iconRect, Scale(8));
            using var iconBrush = new SolidBrush(contrast ? fill : traffic is not null ? Color.FromArgb(231, 246, 237) : Color.FromArgb(238, 242, 247));
            e.Graphics.FillPath(iconBrush, iconPath);
            using var icon = new Pen(selectedContrast ? foreground : accentColor, MathF.Max(1, Scale(1)));
            var monitorX = iconRect.Left + Scale(8);
            var monitorY = iconRect.Top + Scale(9);
            e.Graphics.DrawRectangle(icon, monitorX, monitorY, Scale(18), Scale(12));
            e.Graphics.DrawLine(icon, monitorX + Scale(9), monitorY + Scale(12), monitorX + Scale(9), monitorY + Scale(16));
            e.Graphics.DrawLine(icon, monitorX + Scale(4), monitorY + Scale(16), monitorX + Scale(14), monitorY + Scale(16));
            var textLeft = rect.Left + Scale(60);
            // Text stops 10 scaled pixels before the action button; widths are clamped to at least
            // 1 so a very narrow card never yields a negative rectangle.
            var textRight = connect.Left - Scale(10);
            var textWidth = Math.Max(1, textRight - textLeft);
            TextRenderer.DrawText(e.Graphics, Item.PersonalName ?? Item.Hostname, titleFont, new Rectangle(textLeft, rect.Top + Scale(8), textWidth, Scale(26)), foreground, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            var details = $"RDP :{Item.Value.TcpPort}";
            // When a personal name is shown as the title, the hostname moves into the detail line
            // so it stays visible.
            if (Item.PersonalName is not null)
                details += $"  ·  {Item.Hostname}";
            TextRenderer.DrawText(e.Graphics, details, detailFont, new Rectangle(textLeft, rect.Top + Scale(35), textWidth, Scale(19)), detailColor, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            var stateLeft = rect.Left + Scale(16);
            TextRenderer.DrawText(e.Graphics, StateText, detailFont,
                new Rectangle(stateLeft, rect.Top + Scale(55), Math.Max(1, textRight - stateLeft), Scale(18)),
                traffic is not null || problem ? accentColor : detailColor, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            if (traffic is not null)
            {
                var sample = traffic.Sample;
                var sent = sample is null ? "—" : FormatBytes(sample.SentBytes);
                var received = sample is null ? "—" : FormatBytes(sample.ReceivedBytes);
                var totals = UiText.Format("TrafficTotals", sent, received);
                var trafficWidth = Math.Max(1, textRight - stateLeft);
                // If the localized totals are too wide, a compact arrow form is used instead.
                if (TextRenderer.MeasureText(e.Graphics, totals, detailFont, Size.Empty, TextFormatFlags.NoPadding).Width > trafficWidth)
                    totals = $"↑ {sent}    ↓ {received}";
                TextRenderer.DrawText(e.Graphics, totals, detailFont,
                    new Rectangle(stateLeft, rect.Top + Scale(73), trafficWidth, Scale(18)), detailColor,
                    TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                using var inactive = new SolidBrush(contrast
                    ? accentColor
                    : Color.FromArgb(85, accentColor));
                // Centres a 49-pixel-wide strip under the action button; the bars are 4 pixels
                // wide at a 7-pixel pitch.
                var chartLeft = connect.Left + (connect.Width - Scale(49)) / 2;
                var chartBottom = rect.Top + Scale(83);
                for (var index = 0; index < traffic.Levels.Length; index++)
                {
                    var level = traffic.Levels[index];
                    // Bars grow upward from chartBottom: level 0 is 3 scaled pixels tall (drawn in
                    // the faded brush), level 10 is 23.
                    var height = Scale(3 + (2 * level));
                    e.Graphics.FillRectangle(level == 0 ? inactive : accent,
                        chartLeft + Scale(7 * index), chartBottom - height, Scale(4), height);
                }
            }
            // Drawn inset by 4 pixels, in the current text and fill colours, so it shows in both
            // normal and high-contrast modes.
            if (Focused)
                ControlPaint.DrawFocusRectangle(e.Graphics, Rectangle.Inflate(rect, -Scale(4), -Scale(4)),
                    foreground, fill);
        }

        protected override void Dispose(bool disposing)
        {
            // Both fonts are created and owned by the card, so they are released together with it.
            if (disposing)
            {
                titleFont.Dispose();
                detailFont.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
