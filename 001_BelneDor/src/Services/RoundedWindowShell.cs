/*
 * Gives borderless WPF windows rounded corners through an attached IsEnabled property. Setting it
 * to true attaches a per-window WorkAreaHook and runs Update on load, resize and state changes.
 * Update rounds and clips a Border content; for windows without transparency it also installs a
 * WindowChrome and asks the hook for a matching native window region. The hook watches the
 * window's messages, re-queues the region on size, DPI, theme and composition changes, and keeps a
 * maximized borderless window within its monitor's work area. Setting the property to false
 * removes the hook and the handlers.
 */
namespace BelneDor.Services;

using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shell;
using System.Windows.Threading;

public static class RoundedWindowShell
{
	/// <summary>
	/// Weak keys let a window be collected without the property being cleared first.
	/// </summary>
	private static readonly ConditionalWeakTable<Window, WorkAreaHook> NativeHooks = new();
	public static readonly DependencyProperty IsEnabledProperty =
		DependencyProperty.RegisterAttached("IsEnabled", typeof(bool), typeof(RoundedWindowShell),
			new PropertyMetadata(false, Changed));
	public static bool GetIsEnabled(DependencyObject value) => (bool)value.GetValue(IsEnabledProperty);
	public static void SetIsEnabled(DependencyObject value, bool enabled) => value.SetValue(IsEnabledProperty, enabled);
	private static void Changed(DependencyObject sender, DependencyPropertyChangedEventArgs args)
	{
		if (sender is not Window window) return;
		if ((bool)args.NewValue)
		{
			NativeHooks.GetValue(window, static value => new WorkAreaHook(value)).Attach();
			window.Loaded += Update;
			window.SizeChanged += Update;
			window.StateChanged += Update;
			return;
		}

		if (NativeHooks.TryGetValue(window, out var hook)) hook.Detach();
		NativeHooks.Remove(window);
		window.Loaded -= Update;
		window.SizeChanged -= Update;
		window.StateChanged -= Update;
	}
	private static void Update(object? sender, EventArgs args)
	{
		// Only windows with no system style whose Content is a Border are shaped.
		if (sender is not Window { WindowStyle: WindowStyle.None,
			Content: Border content } window) return;
		// Maximized windows get square corners.
		var radius = window.WindowState == WindowState.Maximized ? 0 : 20;
		content.Margin = new Thickness(0);
		content.CornerRadius = new CornerRadius(radius);
		// The clip waits until layout has given the border a size; a later SizeChanged applies it.
		if (content.ActualWidth > 0 && content.ActualHeight > 0)
			content.Clip = new RectangleGeometry(new Rect(0, 0, content.ActualWidth, content.ActualHeight),
				radius, radius);
		window.Background = Brushes.Transparent;
		// Without per-pixel transparency the transparent background cannot hide the corners, so a
		// native region cuts them.
		if (!window.AllowsTransparency)
		{
			var chrome = WindowChrome.GetWindowChrome(window);
			if (chrome is null)
			{
				// A 5-pixel resize band keeps the borderless window resizable unless resizing is
				// disabled.
				chrome = new WindowChrome
				{
					CaptionHeight = 0,
					GlassFrameThickness = new Thickness(0),
					ResizeBorderThickness = new Thickness(window.ResizeMode == ResizeMode.NoResize ? 0 : 5),
					UseAeroCaptionButtons = false
				};
				WindowChrome.SetWindowChrome(window, chrome);
			}
			if (chrome.CornerRadius.TopLeft != radius) chrome.CornerRadius = new CornerRadius(radius);
			if (NativeHooks.TryGetValue(window, out var hook)) hook.QueueRegionUpdate();
		}
	}
	private sealed class WorkAreaHook(Window window)
	{
		private const int SizeChanged = 0x0005;
		private const int GetMinMaxInfo = 0x0024;
		private const int ThemeChanged = 0x031A;
		private const int CompositionChanged = 0x031E;
		private const int DpiChanged = 0x02E0;
		private const uint DefaultToNearest = 0x00000002;
		private HwndSource? _source;
		private bool _regionPending;
		private bool _applyingRegion;
		/// <summary>
		/// Install is tried now and again on SourceInitialized, because the handle stays 0 until
		/// the native window exists.
		/// </summary>
		public void Attach()
		{
			window.SourceInitialized += SourceInitialized;
			window.Closed += Closed;
			Install();
		}
		public void Detach()
		{
			window.SourceInitialized -= SourceInitialized;
			window.Closed -= Closed;
			if (_source is { IsDisposed: false }) _source.RemoveHook(WindowProc);
			_source = null;
		}
		private void SourceInitialized(object? sender, EventArgs args) => Install();
		private void Closed(object? sender, EventArgs args) => Detach();
		private void Install()
		{
			var handle = new WindowInteropHelper(window).Handle;
			// The _source check keeps the hook from being added twice.
			if (handle == 0 || _source is not null) return;
			_source = HwndSource.FromHwnd(handle);
			_source?.AddHook(WindowProc);
			QueueRegionUpdate();
		}
		public void QueueRegionUpdate()
		{
			// _regionPending folds many requests into one dispatcher callback, and _applyingRegion
			// drops requests raised while a region is being set.
			if (_regionPending || _applyingRegion || _source is null || window.Dispatcher.HasShutdownStarted)
				return;
			_regionPending = true;
			// Render priority lets pending layout and state changes settle before the window
			// rectangle is read.
			window.Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
			{
				_regionPending = false;
				if (_source is null || _source.IsDisposed || window.AllowsTransparency ||
					window.WindowStyle != WindowStyle.None || window.WindowState == WindowState.Minimized) return;
				var handle = _source.Handle;
				if (!GetWindowRect(handle, out var bounds)) return;
				var outerWidth = bounds.Right - bounds.Left;
				var outerHeight = bounds.Bottom - bounds.Top;
				if (outerWidth <= 0 || outerHeight <= 0) return;
				_applyingRegion = true;
				try
				{
					var dpi = VisualTreeHelper.GetDpi(window);
					// The region API takes an ellipse size, twice the 20-unit radius, scaled to
					// pixels. At 150% scaling that gives ceil(40 × 1.5) = 60.
					var cornerWidth = (int)Math.Ceiling(20 * 2 * dpi.DpiScaleX);
					var cornerHeight = (int)Math.Ceiling(20 * 2 * dpi.DpiScaleY);
					var region = window.WindowState == WindowState.Maximized
						? CreateRectRgn(0, 0, outerWidth, outerHeight)
						: CreateRoundRectRgn(0, 0, outerWidth + 1, outerHeight + 1,
							cornerWidth, cornerHeight);
					// On success the system owns the region, so the handle is freed here only when
					// SetWindowRgn fails.
					if (region != 0 && SetWindowRgn(handle, region, true) == 0)
						DeleteObject(region);
				}
				finally { _applyingRegion = false; }
			}));
		}
		private nint WindowProc(nint hwnd, int message, nint wParam, nint lParam, ref bool handled)
		{
			if (message is SizeChanged or DpiChanged or ThemeChanged or CompositionChanged)
				QueueRegionUpdate();
			// The rest handles only the min-max query for borderless windows, which would
			// otherwise maximize over the whole monitor.
			if (message != GetMinMaxInfo || lParam == 0 || window.WindowStyle != WindowStyle.None) return 0;
			var monitor = MonitorFromWindow(hwnd, DefaultToNearest);
			var info = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
			if (monitor == 0 || !GetMonitorInfo(monitor, ref info)) return 0;
			var monitorWidth = info.Work.Right - info.Work.Left;
			var monitorHeight = info.Work.Bottom - info.Work.Top;
			if (monitorWidth <= 0 || monitorHeight <= 0) return 0;
			var notice = Marshal.PtrToStructure<MinMaxInfo>(lParam);
			// Position is relative to the monitor origin. A 1920×1080 monitor with a 40-pixel
			// taskbar at the bottom gives position 0,0 and size 1920×1040.
			notice.MaxPosition = new NativePoint(info.Work.Left - info.Monitor.Left,
				info.Work.Top - info.Monitor.Top);
			notice.MaxSize = new NativePoint(monitorWidth, monitorHeight);
			Marshal.StructureToPtr(notice, lParam, false);
			handled = true;
			return 0;
		}
	}
	[StructLayout(LayoutKind.Sequential)]
	private struct NativeRect { public int Left, Top, Right, Bottom; }
	[StructLayout(LayoutKind.Sequential)]
	private struct NativePoint(int x, int y) { public int X = x; public int Y = y; }
	/// <summary>
	/// Field order must match the native layout, since the structure is copied to and from the
	/// message pointer.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	private struct MinMaxInfo { public NativePoint Reserved, MaxSize, MaxPosition, MinTrackSize, MaxTrackSize; }
	[StructLayout(LayoutKind.Sequential)]
	private struct MonitorInfo { public int Size; public NativeRect Monitor, Work; public uint Flags; }
	[DllImport("user32.dll")] private static extern nint MonitorFromWindow(nint window, uint flags);
	[DllImport("user32.dll")] private static extern bool GetWindowRect(nint window, out NativeRect rect);
	[DllImport("user32.dll")] private static extern int SetWindowRgn(nint window, nint region, bool redraw);
	[DllImport("gdi32.dll")] private static extern nint CreateRoundRectRgn(int left, int top,
		int right, int bottom, int ellipseWidth, int ellipseHeight);
	[DllImport("gdi32.dll")] private static extern nint CreateRectRgn(int left, int top, int right, int bottom);
	[DllImport("gdi32.dll")] private static extern bool DeleteObject(nint value);
	[DllImport("user32.dll", EntryPoint = "GetMonitorInfoW")]
	private static extern bool GetMonitorInfo(nint monitor, ref MonitorInfo info);
}
