// Stand-in for the QuavoLia distribution server (Updater.Official), which can't be had here. It
// publishes a client folder as a signed release in the form that src/updater.cs reads, then serves
// that folder over HTTP on 127.0.0.1. The key in quavolia.private is this stand-in's own, made for
// it; src/quavolia.public holds its public half.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace Distribution {
	public static class Server {
		public static int Main(string[] args) {
			if (args.Length != 4 && args.Length != 5) {
				Console.Error.WriteLine("uso: Distribution.exe <pasta do client> <versão> <pasta de saída> <porta> [novidades.xml]");
				return 2;
			}
			Publish(args[0], long.Parse(args[1]), args[2], args.Length == 5 ? args[4] : null);
			Serve(args[2], int.Parse(args[3]));
			Console.WriteLine("Versão " + args[1] + " publicada em http://127.0.0.1:" + args[3] + "/");
			Thread.Sleep(Timeout.Infinite);
			return 0;
		}

		static string Hash(byte[] bytes) {
			using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
		}

		// Each subfolder of the client is one pack and the files at its root another; a pack's id is
		// the SHA-256 of its zip. The release is signed as the bytes that go into <data>.
		public static XElement Publish(string client, long version, string output, string news) {
			client = Path.GetFullPath(client);
			var packs = Path.Combine(output, "pacotes");
			Directory.CreateDirectory(packs);
			var release = new XElement("release", new XAttribute("version", version));
			if (news != null) release.Add(XDocument.Load(news).Root.Elements("news"));
			var groups = Directory.GetDirectories(client).Select(folder => Directory.GetFiles(folder, "*", SearchOption.AllDirectories)).Concat(new[] { Directory.GetFiles(client) });
			foreach (var files in groups.Where(g => g.Length > 0)) {
				var pack = new XElement("pack");
				var zip = Path.Combine(packs, "novo.tmp");
				using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create)) {
					foreach (var file in files) {
						var name = file.Substring(client.Length + 1).Replace(Path.DirectorySeparatorChar, '/');
						archive.CreateEntryFromFile(file, name);
						pack.Add(new XElement("f", new XAttribute("p", name), new XAttribute("n", new FileInfo(file).Length), new XAttribute("h", Hash(File.ReadAllBytes(file)))));
					}
				}
				var id = Hash(File.ReadAllBytes(zip));
				pack.Add(new XAttribute("id", id), new XAttribute("size", new FileInfo(zip).Length));
				File.Delete(Path.Combine(packs, id + ".zip"));
				File.Move(zip, Path.Combine(packs, id + ".zip"));
				release.Add(pack);
			}
			var data = Encoding.UTF8.GetBytes(release.ToString());
			using (var rsa = new RSACryptoServiceProvider())
			using (var key = new StreamReader(typeof(Server).Assembly.GetManifestResourceStream("quavolia.private"))) {
				rsa.PersistKeyInCsp = false;
				rsa.FromXmlString(key.ReadToEnd());
				new XElement("envelope", new XElement("data", Convert.ToBase64String(data)), new XElement("signature", Convert.ToBase64String(rsa.SignData(data, "SHA256")))).Save(Path.Combine(output, "release.xml"));
			}
			return release;
		}

		// Serves the files below folder, printing each requested path; a missing file is a 404.
		public static HttpListener Serve(string folder, int port) {
			folder = Path.GetFullPath(folder);
			var listener = new HttpListener();
			listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
			listener.Start();
			new Thread(() => {
				while (listener.IsListening) {
					try {
						var context = listener.GetContext();
						var path = context.Request.Url.AbsolutePath;
						Console.WriteLine(path);
						var file = Path.Combine(folder, path.TrimStart('/'));
						if (File.Exists(file)) {
							var bytes = File.ReadAllBytes(file);
							context.Response.ContentLength64 = bytes.Length;
							context.Response.OutputStream.Write(bytes, 0, bytes.Length);
						} else context.Response.StatusCode = 404;
						context.Response.Close();
					} catch (Exception) { }
				}
			}) { IsBackground = true }.Start();
			return listener;
		}
	}
}
