/*
 * Exercises the update job end to end: each test publishes the temporary client folder as a signed
 * release into the site folder with Server.Publish, runs Updater into a home folder under the same
 * root against the listener started in the constructor, then checks the installed edition or the
 * refusal message. Between runs the tests change what is served, by rewriting a client file,
 * deleting pack zips, closing the server or editing release.xml, to reach each path. Every test
 * instance gets its own root, port and listener, and Dispose closes the listener and deletes the
 * root.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;
using Distribution;
using Xunit;

namespace QuavoLia.Tests {
	// Each test runs the update job as Launcher.Main's --teste branch and Launcher.Check do, against
	// the stand-in distribution server on a free loopback port.
	public class UpdaterTests : IDisposable {
		readonly string root = Path.Combine(Path.GetTempPath(), "quavolia-" + Guid.NewGuid().ToString("N"));
		readonly string client, site, url;
		readonly HttpListener server;

		public UpdaterTests() {
			client = Path.Combine(root, "client");
			site = Path.Combine(root, "site");
			foreach (var name in new[] { "init.lua", "otclient_gl.exe", "otclient_dx.exe", "data/things.dat", "modules/game/main.lua" }) Write(name, "conteúdo de " + name);
			// Binding port 0 lets the system pick a free loopback port; the probe is stopped so
			// Server.Serve can bind that same number.
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			var port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			url = "http://127.0.0.1:" + port + "/";
			server = Server.Serve(site, port);
		}

		public void Dispose() {
			server.Close();
			Directory.Delete(root, true);
		}

		void Write(string name, string text) {
			var file = Path.Combine(client, name);
			Directory.CreateDirectory(Path.GetDirectoryName(file));
			File.WriteAllText(file, text);
		}

		/// <summary>
		/// Home and seed names resolve under root; the default seed "sem-seed" is never created, so
		/// only the seed test passes a folder that exists. The progress callback is ignored.
		/// </summary>
		Edition Run(string home, string seed = "sem-seed") {
			return new Updater(url, Path.Combine(root, home), Path.Combine(root, seed), (s, p) => { }).Run();
		}

		/// <summary>
		/// Substring keeps the leading separator, so plain concatenation builds the matching path
		/// in edition.Folder; the count check then rules out extra files.
		/// </summary>
		void AssertInstalled(Edition edition) {
			var files = Directory.GetFiles(client, "*", SearchOption.AllDirectories);
			foreach (var file in files) Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(edition.Folder + file.Substring(client.Length)));
			Assert.Equal(files.Length, Directory.GetFiles(edition.Folder, "*", SearchOption.AllDirectories).Length);
		}

		string Refusal<T>(string home) where T : Exception {
			return Assert.Throws<T>(() => Run(home)).Message;
		}

		[Fact]
		public void FreshInstallTakesEveryPublishedFile() {
			var news = Path.Combine(root, "novidades.xml");
			new XElement("novidades", new XElement("news", new XAttribute("title", "Evento"), new XAttribute("detail", "Sábado"))).Save(news);
			Server.Publish(client, 3, site, news);
			var edition = Run("home");
			AssertInstalled(edition);
			Assert.Equal("3", edition.Version);
			Assert.Equal(Path.Combine(root, "home", "build-3"), edition.Folder);
			Assert.False(edition.Offline);
			Assert.Equal("Evento", (string)edition.Manifest.Element("news").Attribute("title"));
		}

		[Fact]
		public void UpdateTakesUnchangedPacksFromTheLastBuild() {
			Server.Publish(client, 1, site, null);
			Run("home");
			Write("init.lua", "versão nova");
			var release = Server.Publish(client, 2, site, null);
			// Deletes every pack zip that doesn't list init.lua, leaving only the root-files pack
			// on the server, so this run succeeds only if the other packs come from the earlier
			// build.
			foreach (var pack in release.Elements("pack").Where(p => p.Elements("f").All(f => (string)f.Attribute("p") != "init.lua")))
				File.Delete(Path.Combine(site, "pacotes", (string)pack.Attribute("id") + ".zip"));
			var edition = Run("home");
			AssertInstalled(edition);
			Assert.Equal("2", edition.Version);
		}

		[Fact]
		public void SeedFolderInstallsWithNoPack() {
			Server.Publish(client, 1, site, null);
			// With no pacotes folder served, the install can only come from the seed folder.
			Directory.Delete(Path.Combine(site, "pacotes"), true);
			AssertInstalled(Run("home", "client"));
		}

		[Fact]
		public void OfflineStartsFromTheInstalledBuild() {
			Server.Publish(client, 1, site, null);
			Run("home");
			// With the listener closed, the test expects the build installed by the first run,
			// flagged Offline.
			server.Close();
			var edition = Run("home");
			Assert.True(edition.Offline);
			AssertInstalled(edition);
		}

		[Fact]
		public void RefusesForgedOrIncompleteReleases() {
			Server.Publish(client, 2, site, null);
			// Installs version 2 here, then republishes version 1 over release.xml.
			Run("anterior");
			Server.Publish(client, 1, site, null);
			Assert.Equal("A distribuição retornou uma versão anterior à instalada.", Refusal<InvalidDataException>("anterior"));

			var envelope = XElement.Load(Path.Combine(site, "release.xml"));
			// Only the version inside data changes while the old signature stays, so the test
			// expects a signature refusal.
			var forged = Encoding.UTF8.GetString(Convert.FromBase64String((string)envelope.Element("data"))).Replace("version=\"1\"", "version=\"9\"");
			envelope.Element("data").Value = Convert.ToBase64String(Encoding.UTF8.GetBytes(forged));
			envelope.Save(Path.Combine(site, "release.xml"));
			Assert.Equal("Esta publicação não tem assinatura válida do QuavoLia.", Refusal<InvalidDataException>("forjada"));

			Write("outros/x.txt", "fora");
			Server.Publish(client, 1, site, null);
			Assert.Equal("Arquivo fora do client.", Refusal<InvalidDataException>("fora"));

			Directory.Delete(Path.Combine(client, "outros"), true);
			// Dropping otclient_dx.exe makes the published set lack a file the test expects to be
			// required.
			File.Delete(Path.Combine(client, "otclient_dx.exe"));
			Server.Publish(client, 1, site, null);
			Assert.Equal("Client incompleto.", Refusal<InvalidDataException>("incompleto"));
		}

		[Fact]
		public void RefusesDamagedFiles() {
			Server.Publish(client, 1, site, null);
			foreach (var zip in Directory.GetFiles(Path.Combine(site, "pacotes"))) {
				var bytes = File.ReadAllBytes(zip);
				// Flipping one bit mid-file makes each zip differ from the bytes its id was hashed
				// from.
				bytes[bytes.Length / 2] ^= 1;
				File.WriteAllBytes(zip, bytes);
			}
			Assert.Equal("O pacote recebido está incompleto. Tente novamente.", Refusal<InvalidDataException>("alterado"));

			Server.Publish(client, 1, site, null);
			var edition = Run("home");
			server.Close();
			// With the server closed and an installed file removed, the test expects repair to
			// fail with an IOException.
			File.Delete(Path.Combine(edition.Folder, "init.lua"));
			Assert.Equal("A reparação requer conexão com a VPS.", Refusal<IOException>("home"));
		}
	}
}
