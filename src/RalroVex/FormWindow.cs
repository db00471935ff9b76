/*
 * Provides a modal data-entry dialog. Callers add fields with Text, Password or Choice, which
 * place a label and a control in Fields and register the control in Inputs under a key. They also
 * set Save, which reads the fields through Value(key). Submit disables both buttons and awaits
 * Save. On success it sets DialogResult, which closes the dialog. On an exception it shows the
 * message in the red error area and keeps the window open. While Save runs, the Closing handler
 * blocks every attempt to close the window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace RalroVex {
	public class FormWindow : Window {
		public StackPanel Fields = new StackPanel();
		/// <summary>
		/// Keys must be unique; adding a duplicate key makes Dictionary.Add throw an
		/// ArgumentException.
		/// </summary>
		public Dictionary<string,Control> Inputs = new Dictionary<string,Control>();
		public Func<Task> Save;
		private Button submit;
		private Button cancel;
		private TextBlock error;
		public FormWindow(Window owner, string title, double width = 510) {
			UiBuilder.StyleWindow(this);
			Owner = owner; Localizer.Bind(this, title + " — BelvaRia CRM WIN"); Width = width; Height = 660; MinHeight = 400; WindowStartupLocation = WindowStartupLocation.CenterOwner;
			var root = new DockPanel { Margin = new Thickness(26) };
			var heading = UiBuilder.Label(title, 24, UiBuilder.Ink); heading.FontWeight = FontWeights.SemiBold; heading.Margin = new Thickness(0,0,0,22); DockPanel.SetDock(heading, Dock.Top); root.Children.Add(heading);
			var footer = new StackPanel(); DockPanel.SetDock(footer, Dock.Bottom);
			error = UiBuilder.Label("", 13, UiBuilder.Color("#B23339")); footer.Children.Add(new ScrollViewer { Content = error, MaxHeight = 130, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
			var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0,12,0,0) };
			// Submit starts with an empty handler, and the real save logic is attached below.
			// IsCancel lets Esc trigger Cancel.
			submit = UiBuilder.Button("Сохранить", delegate {}, false); cancel = UiBuilder.Button("Отмена", delegate { Close(); }, true); cancel.IsCancel = true;
			actions.Children.Add(submit); actions.Children.Add(cancel); footer.Children.Add(actions); root.Children.Add(footer);
			root.Children.Add(new ScrollViewer { Content = Fields, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
			Content = root;
			submit.Click += async delegate {
				submit.IsEnabled = false; cancel.IsEnabled = false; error.Text = "";
				// Submit is enabled again before DialogResult is set. Without that, the Closing
				// handler would cancel the close that DialogResult starts.
				try { if (Save != null) await Save(); submit.IsEnabled = true; DialogResult = true; }
				catch (Exception ex) { Localizer.Bind(error, ex.Message); }
				finally { submit.IsEnabled = true; cancel.IsEnabled = true; }
			};
			// The submit button is disabled only while Save is running, so Cancel, Esc and the
			// title-bar close are refused only during that time.
			Closing += delegate(object sender, System.ComponentModel.CancelEventArgs e) { if (!submit.IsEnabled) e.Cancel = true; };
			Localizer.Attach(this);
			UiBuilder.Fit(this, width, 660);
		}
		public TextBox Text(string key,string label,string value="") {
			Fields.Children.Add(UiBuilder.Label(label, 12, UiBuilder.Muted));
			TextBox input = new TextBox { Text = value }; Fields.Children.Add(input); Inputs.Add(key,input); return input;
		}
		public PasswordBox Password(string key,string label) {
			Fields.Children.Add(UiBuilder.Label(label, 12, UiBuilder.Muted));
			PasswordBox input = new PasswordBox(); Fields.Children.Add(input); Inputs.Add(key,input); return input;
		}
		public ComboBox Choice(string key,string label,IEnumerable<string> options,string selected=null,bool localize=false) {
			Fields.Children.Add(UiBuilder.Label(label, 12, UiBuilder.Muted));
			string[] values = options.ToArray();
			ComboBox input = new ComboBox();
			// IndexOf returns -1 when selected is null or not among the options, and Math.Max
			// turns that into 0, the first option.
			int initial = Array.IndexOf(values, selected);
			if (localize) Localizer.Options(input, values, Math.Max(0,initial));
			else { input.ItemsSource = values; input.SelectedIndex = Math.Max(0,initial); }
			Fields.Children.Add(input); Inputs.Add(key,input); return input;
		}
		public string Value(string key) {
			// Text is trimmed, but a password is returned exactly as typed.
			Control input = Inputs[key]; if (input is TextBox) return ((TextBox) input).Text.Trim(); if (input is PasswordBox) return ((PasswordBox) input).Password;
			// Every other input is treated as a ComboBox. Convert.ToString gives an empty string
			// when nothing is selected.
			return Convert.ToString(((ComboBox) input).SelectedItem);
		}
		/// <summary>
		/// Replaces the default save caption on the submit button, through the localizer.
		/// </summary>
		public void SubmitText(string text) {
			Localizer.Bind(submit, text);
		}
	}
}
