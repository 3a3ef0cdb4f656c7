/*
 * Integration tests for the `tap` image commands. Each test builds a throwaway folder holding a
 * package repository of five package files, writes image JSON files that name packages with
 * version specs, and runs `tap image prepare` or `image install` through TapProcess. It then
 * checks the exit codes, the captured output and the resulting files. The last test does the same
 * over HTTP against two Proxy instances that share one copied installation. The Output field is
 * shared state, so a test reads it only right after the Tap call it concerns.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace RestApi.Tests
{
    public sealed class ImageTests : IDisposable
    {
        /// <summary>
        /// A new GUID-named temp folder is made per instance, and xUnit creates a new instance for
        /// each test, so tests never share files. Dispose deletes the folder recursively.
        /// </summary>
        readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "images-" + Guid.NewGuid())).FullName;
        string Repository => Path.Combine(folder, "repository");

        public ImageTests()
        {
            Directory.CreateDirectory(Repository);
            // A has three versions, and only 1.2.0 depends on B and carries the nested file
            // sub/a2.txt. Z is unrelated to A and B, which lets the install test check that it
            // gets removed.
            Package("A", "1.0.0", null, "a.txt");
            Package("A", "1.2.0", "B", "a.txt", "sub/a2.txt");
            Package("A", "2.0.0", null, "a.txt");
            Package("B", "1.0.0", null, "b.txt");
            Package("Z", "1.0.0", null, "z.txt");
        }

        public void Dispose() => Directory.Delete(folder, true);

        /// <summary> Writes a package file (Packages/Name/package.xml and the files) into the repository folder. </summary>
        void Package(string name, string version, string dependency, params string[] files)
        {
            // Files are named Name.Version.TapPackage, the same names the prepare test expects to
            // find in PackageCache.
            using var zip = ZipFile.Open(Path.Combine(Repository, $"{name}.{version}.TapPackage"), ZipArchiveMode.Create);
            // Any dependency is always declared on version ^1.0.0, whatever name is passed.
            var dependencies = dependency == null ? "" : $"<Dependencies><Package Name=\"{dependency}\" Version=\"^1.0.0\" /></Dependencies>";
            Write(zip, $"Packages/{name}/package.xml", $"<Package Name=\"{name}\" Version=\"{version}\" OS=\"Linux,Windows,MacOS\">{dependencies}</Package>");
            // Each payload file holds "name version" as its text, so files from different package
            // versions differ in content.
            foreach (var file in files) Write(zip, file, $"{name} {version}");
        }

        static void Write(ZipArchive zip, string entry, string text)
        {
            using var writer = new StreamWriter(zip.CreateEntry(entry).Open());
            writer.Write(text);
        }

        /// <summary>
        /// Each package argument is split on a space into name and version. An argument without a
        /// space would throw IndexOutOfRangeException.
        /// </summary>
        string Image(string name, params string[] packages)
        {
            var path = Path.Combine(folder, name);
            File.WriteAllText(path, new JObject
            {
                ["Repositories"] = new JArray(Repository),
                ["Packages"] = new JArray(packages.Select(p => new JObject { ["Name"] = p.Split(' ')[0], ["Version"] = p.Split(' ')[1] }))
            }.ToString());
            return path;
        }

        int Tap(params string[] args)
        {
            using var tap = new TapProcess(args);
            var code = tap.WaitForExit();
            // Output holds the captured text of the most recent run only.
            Output = tap.Output;
            return code;
        }

        string Output;

        [Fact]
        public void PrepareDownloadsAndWritesTheExpandedImage()
        {
            var image = Image("image.json", "A ^1.0.0");
            var target = Path.Combine(folder, "target");
            var output = Path.Combine(folder, "out.json");
            Assert.Equal(0, Tap("image", "prepare", image, "--output", output, "--target", target));
            var packages = JObject.Parse(File.ReadAllText(output))["Packages"];
            // The test expects "A ^1.0.0" to resolve to A 1.2.0 rather than 2.0.0, which pulls in
            // B through its dependency. The expanded image lists both packages with caret specs at
            // the chosen versions, and both files are downloaded into target/PackageCache.
            Assert.Equal(new[] { "A ^1.2.0", "B ^1.0.0" }, packages.Select(p => $"{p["Name"]} {p["Version"]}"));
            Assert.Equal(new[] { "A.1.2.0.TapPackage", "B.1.0.0.TapPackage" }, Directory.GetFiles(Path.Combine(target, "PackageCache")).Select(Path.GetFileName).OrderBy(f => f));

            // --inplace rewrites the input image itself, so its text must now contain the resolved
            // spec.
            Assert.Equal(0, Tap("image", "prepare", image, "--inplace", "--target", target));
            Assert.Contains("^1.2.0", File.ReadAllText(image));

            // The unchecked sbyte cast turns both 251 and -5 into -5, so the assertion passes
            // whether the exit code comes back as an unsigned byte or as a signed int.
            Assert.Equal(-5, (sbyte)Tap("image", "prepare", Path.Combine(folder, "missing.json"), "--output", output));
            Assert.Contains("File does not exist", Output);

            var missingOutput = Path.Combine(folder, "none.json");
            // Package C is not in the repository, so prepare must fail and must not create the
            // output file.
            Assert.NotEqual(0, Tap("image", "prepare", Image("c.json", "C ^1.0.0"), "--output", missingOutput, "--target", target));
            Assert.Contains("'C' version '^1.0.0' was not found", Output);
            Assert.False(File.Exists(missingOutput));
        }

        [Fact]
        public void InstallInstallsTheImageAndRemovesWhatItLacks()
        {
            var target = Path.Combine(folder, "target");
            // The first install of Z lays down z.txt. Installing the A image afterwards must leave
            // only A and B and remove z.txt.
            Assert.Equal(0, Tap("image", "install", Image("z.json", "Z 1.0.0"), "--target", target));
            Assert.True(File.Exists(Path.Combine(target, "z.txt")));

            Assert.Equal(0, Tap("image", "install", Image("image.json", "A ^1.0.0"), "--target", target));
            // Installed packages are checked through their directories under target/Packages. The
            // nested file from A 1.2.0 must land at target/sub/a2.txt.
            Assert.Equal(new[] { "A", "B" }, Directory.GetDirectories(Path.Combine(target, "Packages")).Select(Path.GetFileName).OrderBy(d => d));
            Assert.True(File.Exists(Path.Combine(target, "sub", "a2.txt")));
            Assert.False(File.Exists(Path.Combine(target, "z.txt")));

            var other = Path.Combine(folder, "other");
            // The second target gets only a PackageCache holding the B package file. With
            // --skip-prepare the install is expected to succeed from that cache alone.
            Directory.CreateDirectory(Path.Combine(other, "PackageCache"));
            File.Copy(Path.Combine(Repository, "B.1.0.0.TapPackage"), Path.Combine(other, "PackageCache", "B.1.0.0.TapPackage"));
            Assert.Equal(0, Tap("image", "install", Image("b.json", "B 1.0.0"), "--target", other, "--skip-prepare"));
            Assert.True(File.Exists(Path.Combine(other, "b.txt")));

            Assert.NotEqual(0, Tap("image", "install", Path.Combine(folder, "missing.json"), "--target", other));
            Assert.Contains("File does not exist", Output);
        }

        [Fact]
        public void ProxyMakesKeepsAndStartsImages()
        {
            // The copied installation is shared by both proxies, so images stored by the first are
            // visible to the second. The finally block deletes it even when an assertion fails.
            var installation = TapProcess.CopyInstallation();
            try
            {
                string id;
                using (var proxy = new Proxy(installation, new string[0]))
                {
                    // Posting an image returns its id as the plain response body, which is used
                    // later to start a session and to find the image again.
                    var response = proxy.Send(HttpMethod.Post, "/image", File.ReadAllText(Image("image.json", "A ^1.0.0")));
                    Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                    id = response.Content.ReadAsStringAsync().Result;
                    // A test plan with Package.Dependencies is accepted as an image. A plan
                    // without dependencies, a body that is neither JSON nor XML, an empty body and
                    // an image naming the unknown package C all get 400.
                    var plan = "<TestPlan><Package.Dependencies><Package Name=\"B\" Version=\"^1.0.0\" /></Package.Dependencies></TestPlan>";
                    Assert.Equal(HttpStatusCode.OK, proxy.Send(HttpMethod.Post, "/image", plan).StatusCode);
                    Assert.Equal(HttpStatusCode.BadRequest, proxy.Send(HttpMethod.Post, "/image", "<TestPlan />").StatusCode);
                    Assert.Equal(HttpStatusCode.BadRequest, proxy.Send(HttpMethod.Post, "/image", "neither json nor xml").StatusCode);
                    Assert.Equal(HttpStatusCode.BadRequest, proxy.Send(HttpMethod.Post, "/image", "").StatusCode);
                    Assert.Equal(HttpStatusCode.BadRequest, proxy.Send(HttpMethod.Post, "/image", File.ReadAllText(Image("c.json", "C ^1.0.0"))).StatusCode);

                    // Starting a session is expected to fail with 500 and a license message. The
                    // install of A 1.2.0 must already have happened by then, as the proxy output
                    // shows.
                    var started = proxy.Send(HttpMethod.Post, $"/session/{id}");
                    Assert.Equal(HttpStatusCode.InternalServerError, started.StatusCode);
                    Assert.Contains("No valid license", started.Content.ReadAsStringAsync().Result);
                    Assert.Contains("Installed A version 1.2.0", proxy.Process.Output);
                }
                using (var restarted = new Proxy(installation, new string[0]))
                {
                    // The image list is a JSON object whose property values are images. Single
                    // requires exactly one image with the stored id, and that image must also list
                    // a REST-API package beyond the ones posted.
                    var images = JObject.Parse(restarted.Client.GetStringAsync("/image").Result);
                    var image = images.Properties().Select(p => p.Value).Single(i => (string)i["Id"] == id);
                    Assert.Contains(image["Packages"], p => (string)p["Name"] == "REST-API");
                }
            }
            finally
            {
                Directory.Delete(installation, true);
            }
        }
    }
}
