/*
 * The shared look of the server windows: brushes, wrapped labels, the filled main-action button and
 * the plain secondary one, cards, the brand heading, window styling and sizing, and rendering a
 * window's content to a PNG file. Label and Button bind their text through Localizer.Bind, so a
 * language switch re-translates them; RawLabel shows its text as is.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RalroVex {
	public static class UiBuilder {
		public static readonly Brush Ink = Color("#1F2633"), Accent = Color("#2F5FD0"), Muted = Color("#667085");
		public static Brush Color(string hex) {
			SolidColorBrush brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)); brush.Freeze(); return brush;
		}
		public static TextBlock Label(string text, double size, Brush brush) {
			TextBlock label = RawLabel(text, size, brush); Localizer.Bind(label, text); return label;
		}
		public static TextBlock RawLabel(string text, double size, Brush brush) {
			return new TextBlock { Text = text, FontSize = size, Foreground = brush, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 4) };
		}
		public static Button Button(string text, RoutedEventHandler click, bool secondary) {
			Button button = new Button { FontSize = 14, Padding = new Thickness(18, 9, 18, 9), Margin = new Thickness(0, 6, 10, 6), Cursor = Cursors.Hand, HorizontalAlignment = HorizontalAlignment.Left, BorderThickness = new Thickness(1),
				Background = secondary ? Brushes.White : Accent, Foreground = secondary ? Ink : Brushes.White, BorderBrush = secondary ? Color("#C9CFDB") : Accent };
			if (!secondary) button.FontWeight = FontWeights.SemiBold;
			button.Click += click; Localizer.Bind(button, text); return button;
		}
		public static Border Card(UIElement content) {
			return new Border { Child = content, Background = Brushes.White, BorderBrush = Color("#E1E5EE"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(20, 14, 20, 14), Margin = new Thickness(0, 14, 0, 14) };
		}
		public static TextBlock BrandHeader(bool compact) {
			TextBlock header = RawLabel("BelvaRia CRM WIN", compact ? 16 : 22, Accent); header.FontWeight = FontWeights.Bold; header.Margin = new Thickness(0, 0, 0, compact ? 8 : 18); return header;
		}
		public static void StyleWindow(Window window) {
			window.Background = Color("#F5F7FB"); window.Foreground = Ink; window.FontFamily = new FontFamily("Segoe UI"); window.FontSize = 14; window.UseLayoutRounding = true;
		}
		public static void Fit(Window window, double width, double height) {
			Rect area = SystemParameters.WorkArea;
			window.Width = Math.Min(width, area.Width); window.Height = Math.Min(height, area.Height);
			// A minimum above the work area would push the window past the screen again.
			window.MinHeight = Math.Min(window.MinHeight, window.Height);
		}
		public static void Render(Window window, string file) {
			FrameworkElement content = (FrameworkElement)window.Content;
			Size size = new Size(window.Width, window.Height);
			content.Measure(size); content.Arrange(new Rect(size)); content.UpdateLayout();
			RenderTargetBitmap bitmap = new RenderTargetBitmap((int)Math.Ceiling(size.Width), (int)Math.Ceiling(size.Height), 96, 96, PixelFormats.Pbgra32);
			// The window's background lies outside its content, so it is painted first.
			DrawingVisual background = new DrawingVisual();
			using (DrawingContext context = background.RenderOpen()) context.DrawRectangle(window.Background, null, new Rect(size));
			bitmap.Render(background); bitmap.Render(content);
			PngBitmapEncoder encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(bitmap));
			using (FileStream stream = File.Create(file)) encoder.Save(stream);
		}
	}
}
