/*
 * Shows a WPF window built from an embedded XAML resource, runs an update check on a worker
 * thread, and then enables two buttons that start a client executable from the folder the update
 * returned. The static fields window and edition link the handlers: Check sets edition, Play reads
 * it, and all FindName lookups need the window Main loads. With exactly four arguments whose
 * second is an absolute loopback URI, Main skips the UI, runs the updater once and returns 0 or 1.
 * Server probes a game server separately and only changes a status text.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.Linq;

namespace QuavoLia {
	public static class Launcher {
		static Window window;
		static Edition edition;

		/// <summary>
		/// Returns null when no element has that name or it is not a T, so the callers that
		/// dereference the result would throw.
		/// </summary>
		static T Get<T>(string name) where T : class { return window.FindName(name) as T; }

		static Stream Resource(string name) {
			return Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
		}

		/// <summary>
		/// OnLoad makes EndInit read the whole stream, so disposing it when the using block ends is
		/// fine, and Freeze lets the frozen image be shared across threads.
		/// </summary>
		static BitmapImage Art(string name) {
			using (var stream = Resource(name)) {
				var image = new BitmapImage();
				image.BeginInit();
				image.CacheOption = BitmapCacheOption.OnLoad;
				image.StreamSource = stream;
				image.EndInit();
				image.Freeze();
				return image;
			}
		}

		[STAThread]
		public static int Main(string[] args) {
			var home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuavoLiaGame");
			// The empty progress callback discards status messages, and the exit code tells the
			// caller whether Run threw.
			if (args.Length == 4 && args[0] == "--teste" && Uri.IsWellFormedUriString(args[1], UriKind.Absolute) && new Uri(args[1]).IsLoopback) {
				try {
					new Updater(args[1], args[2], args[3], (s, p) => { }).Run();
					return 0;
				} catch (Exception failure) {
					Console.Error.WriteLine(failure.Message);
					return 1;
				}
			}
			var application = new Application();
			using (var stream = Resource("quavolia.ui")) window = (Window)XamlReader.Load(stream);
			Get<Image>("Brand").Source = Art("quavolia.logo");
			Get<Border>("Hero").Background = new ImageBrush(Art("quavolia.art")) { Stretch = Stretch.UniformToFill };
			Get<Button>("GL").Click += (o, e) => Play("otclient_gl.exe");
			Get<Button>("DX").Click += (o, e) => Play("otclient_dx.exe");
			Get<Button>("Retry").Click += (o, e) => Check(home);
			// Running both after Loaded ensures the named elements exist before Check and Server
			// touch them.
			window.Loaded += (o, e) => { Check(home); Server(); };
			return application.Run(window);
		}

		static void Play(string exe) {
			// edition is null until a Check succeeds and is reset when one fails, so a click then
			// does nothing.
			if (edition == null) return;
			try {
				Process.Start(new ProcessStartInfo(Path.Combine(edition.Folder, exe)) { WorkingDirectory = edition.Folder, UseShellExecute = false });
				// Closing the only window ends application.Run, so the launcher exits once the
				// client has started.
				window.Close();
			} catch (Exception failure) { Get<TextBlock>("State").Text = failure.Message; }
		}

		static async void Server() {
			// The probe runs on a pool thread, and after the await execution is back on the UI
			// thread, so the TextBlock updates below are allowed.
			var online = await Task.Run(() => {
				try {
					using (var client = new TcpClient()) {
						var waiting = client.BeginConnect("203.0.113.10", 7171, null, null);
						// Gives up after 3500 ms without a connection and reports offline.
						if (!waiting.AsyncWaitHandle.WaitOne(3500)) return false;
						client.EndConnect(waiting);
						client.ReceiveTimeout = 3500;
						var stream = client.GetStream();
						var request = new byte[] { 0x06, 0x00, 0xFF, 0xFF, 0x69, 0x6E, 0x66, 0x6F };
						stream.Write(request, 0, request.Length);
						var buffer = new byte[4096];
						// Only one Read is made, so the marker must arrive in the first chunk of
						// up to 4096 bytes or the server counts as offline.
						var count = stream.Read(buffer, 0, buffer.Length);
						return Encoding.ASCII.GetString(buffer, 0, count).Contains("tsqp");
					}
				} catch { return false; }
			});
			Get<TextBlock>("ServerStatus").Text = online ? "●  Servidor online" : "Status do jogo indisponível";
			Get<TextBlock>("ServerStatus").Foreground = new SolidColorBrush(online ? Color.FromRgb(106,216,158) : Color.FromRgb(190,183,170));
		}

		static async void Check(string home) {
			var retry = Get<Button>("Retry");
			var opengl = Get<Button>("GL");
			var directx = Get<Button>("DX");
			var state = Get<TextBlock>("State");
			var bar = Get<ProgressBar>("Bar");
			// Disabling all three buttons blocks a launch or a second check while one runs; Retry
			// comes back in finally on both outcomes.
			opengl.IsEnabled = directx.IsEnabled = retry.IsEnabled = false;
			// Progress is created on the UI thread, so reports from the updater's thread are
			// posted back to it; status("x", 40) sets the text to x and the bar to 40.
			IProgress<Tuple<string, int>> progress = new Progress<Tuple<string, int>>(i => {
				state.Text = i.Item1;
				bar.Value = i.Item2;
			});
			Action<string, int> status = (s, n) => progress.Report(Tuple.Create(s, n));
			try {
				var updater = new Updater(Updater.Official, home, AppDomain.CurrentDomain.BaseDirectory, status);
				edition = await Task.Run(() => updater.Run());
				var news = Get<StackPanel>("News");
				news.Children.Clear();
				// A news element without a title or detail attribute casts to null and yields an
				// empty TextBlock.
				foreach (var item in edition.Manifest.Elements("news")) {
					var entry = new StackPanel { Margin = new Thickness(0, 4, 0, 13) };
					entry.Children.Add(new TextBlock {
						Text = (string)item.Attribute("title"), FontSize = 15, FontWeight = FontWeights.SemiBold,
						TextWrapping = TextWrapping.Wrap
					});
					entry.Children.Add(new TextBlock {
						Text = (string)item.Attribute("detail"), FontSize = 13, TextWrapping = TextWrapping.Wrap,
						Foreground = new SolidColorBrush(Color.FromRgb(185, 180, 183)), Margin = new Thickness(0, 4, 0, 5)
					});
					news.Children.Add(entry);
				}
				opengl.IsEnabled = directx.IsEnabled = true;
			} catch (Exception failure) {
				// Clearing edition keeps Play inert after a failed update, even if an earlier
				// check had succeeded.
				edition = null; bar.Value = 0;
				state.Text = "Atualização indisponível. " + failure.Message;
			} finally { retry.IsEnabled = true; }
		}
	}

	public sealed class Edition { public string Folder; public string Version; public XElement Manifest; public bool Offline; }
}
