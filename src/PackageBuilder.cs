/*
 * Builds a deployable package from a folder of application files. It writes the running setup
 * executable to the output folder, with a setup manifest giving its name, hash and size. It then
 * copies the setup and the input files into an application subfolder and replaces each file there
 * with a gzip-compressed .deploy copy recorded in the application manifest. The manifest's version
 * comes from AppSettings.config or, failing that, from the main executable's file version.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace ELVALIX.DBS.Setup
{
    public class PackageBuilder
    {
        /// <summary>
        /// args holds only the two folders, input then output. Any other count prints the usage
        /// line and returns without touching the disk.
        /// </summary>
        public void Execute(ArgsCollection args)
        {
            // build <input_dir> <output_dir>
            if (args.Count != 2)
            {
                Console.WriteLine("Valid options are setup.exe build <input_dir> <output_dir>");
                return;
            }

            var inputDirectory = Utils.IO.GetAbsolutePath(args[0]);
            var outputDirectory = Utils.IO.GetAbsolutePath(args[1]);
            inputDirectory = Utils.IO.Slashify(inputDirectory);
            outputDirectory = Utils.IO.Slashify(outputDirectory);

            Console.WriteLine("Directory targets:");
            Console.WriteLine("\t<input_dir>: {0}", inputDirectory);
            Console.WriteLine("\t<output_dir>: {0}", outputDirectory);

            if (!Utils.IO.DirectoryExists(inputDirectory))
            {
                Console.WriteLine("Cannot find <input_dir>: {0}", inputDirectory);
                return;
            }

            // An existing output folder is deleted with all its contents after only a message, so
            // every build starts from an empty folder.
            if (Utils.IO.DirectoryExists(outputDirectory))
            {
                Console.WriteLine("<output_dir>: {0} already exists!", outputDirectory);
                Utils.IO.DeleteDirectory(outputDirectory);
            }

            Console.WriteLine("Building package, please wait...");

            // Add setup.manifest and setup.exe
            var setup = Assembly.GetExecutingAssembly().Location;
            var setupName = Path.GetFileName(setup);
            // The setup executable sits at the package root under its own file name, and again in
            // the application folder as setup.exe.
            Utils.IO.Copy(setup, Utils.IO.Combine(outputDirectory, setupName));
            // Hash and size are of the uncompressed setup file, which stays uncompressed at the
            // root.
            var setupManifest = new XElement("SetupManifest",
                                             new XElement("Name", setupName),
                                             new XElement("Hash", Utils.IO.GetHash(setup)),
                                             new XElement("Size", Utils.IO.GetSize(setup)));
            setupManifest.Save(Utils.IO.Combine(outputDirectory, Utils.Files.SetupManifestName),
                               SaveOptions.DisableFormatting);

            // Get version
            var version = GetVersionFromAppSettingsFile(inputDirectory);

            // Create application directory
            var applicationDirectory = Utils.IO.Combine(outputDirectory, "application" + Path.DirectorySeparatorChar);

            // Add setup.exe
            Utils.IO.Copy(setup, Utils.IO.Combine(applicationDirectory, Utils.Files.SetupName));

            // Add its configuration when it has one, so the installed setup.exe asks the same server
            if (Utils.IO.FileExists(setup + ".config"))
            {
                Utils.IO.Copy(setup + ".config", Utils.IO.Combine(applicationDirectory, Utils.Files.SetupName + ".config"));
            }

            // Add application files
            foreach (var inputFile in Utils.IO.GetFiles(inputDirectory))
            {
                // Valid because inputDirectory is absolute and ends with a separator, so the
                // remainder is a clean relative path.
                var relativeFile = inputFile.Remove(0, inputDirectory.Length);
                var outputFile = Utils.IO.Combine(applicationDirectory, relativeFile);
                Utils.IO.Copy(inputFile, outputFile);
            }

            var applicationManifest = new XElement("ApplicationManifest");
            applicationManifest.Add(new XElement("Version", version));
            applicationManifest.Add(new XElement("Files"));

            // Create deploy files
            foreach (var inputFile in Utils.IO.GetFiles(applicationDirectory))
            {
                // GetFiles returns its full list before this loop starts, so the .deploy files
                // created here are not listed again. Each entry's Name is the path relative to the
                // application folder without the suffix, Hash is of the uncompressed file, and
                // Size is of the compressed .deploy file. The uncompressed file is then deleted,
                // leaving only .deploy files.
                var outputFile = inputFile + Utils.Files.Suffix;
                Utils.IO.Compress(inputFile, outputFile);
                var relativeFile = inputFile.Remove(0, applicationDirectory.Length);
                var hash = Utils.IO.GetHash(inputFile);
                var size = Utils.IO.GetSize(outputFile);
                Utils.IO.DeleteFile(inputFile);

                applicationManifest.Element("Files").Add(new XElement("File",
                                                                      new XElement("Name",
                                                                                   relativeFile),
                                                                      new XElement("Hash", hash),
                                                                      new XElement("Size", size)));
            }

            // write manifest
            applicationManifest.Save(Utils.IO.Combine(outputDirectory, Utils.Files.ApplicationManifestName),
                                     SaveOptions.DisableFormatting);

            Console.WriteLine("Package done.");
        }

        /// <summary>
        /// Reads the value attribute of the add element whose key is ClientVersion. Any failure,
        /// such as a missing file, a missing attribute, a duplicate key or no ClientVersion entry,
        /// falls back to the file version of the main executable in the input folder. If that file
        /// is missing too, the exception is not caught.
        /// </summary>
        private string GetVersionFromAppSettingsFile(string path)
        {
            string version;

            try
            {
                var doc = XElement.Parse(File.ReadAllText(Path.Combine(path, "AppSettings.config")));
                var settings = doc.Descendants("add")
                                  .ToDictionary(x => x.Attribute("key").Value, x => x.Attribute("value").Value);
                version = settings["ClientVersion"];
                Console.WriteLine("Version from AppSettings {0}", version);
            }
            catch (Exception)
            {
                version = FileVersionInfo.GetVersionInfo(Utils.IO.Combine(path, Utils.Files.ExeName)).FileVersion;
                Console.WriteLine("Version from Shell.Client.exe {0}", version);
            }

            return version;
        }
    }
}
