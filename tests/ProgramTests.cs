using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml;
using Xunit;

// Each test runs the built program as a user runs it: under mono, in a new folder that holds the
// store file outlook.xml.
public class ProgramTests
{
    /// <summary>
    /// A random name under the temp path gives each test its own store and photos; nothing here
    /// deletes the folder afterwards.
    /// </summary>
    static string NewFolder(string store)
    {
        string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "outlook.xml"), store);
        return folder;
    }

    /// <summary>
    /// Returns standard output and hands back standard error through error, both read in full after
    /// the program exits.
    /// </summary>
    static string Run(string folder, string input, out string error, params string[] arguments)
    {
        // Mono splits the command line as a shell does: in double quotes, a backslash escapes " and \.
        string line = string.Join(" ", arguments.Select(a => "\"" + a.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""));
        // The executable is looked up beside the test assembly, and the quoted line puts the verb
        // first, as in "photo" "photoFolder=...".
        ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OutlookContactsPhotoImport.exe") + "\" " + line);
        start.WorkingDirectory = folder;
        start.UseShellExecute = false;
        start.RedirectStandardInput = start.RedirectStandardOutput = start.RedirectStandardError = true;
        start.EnvironmentVariables["MONO_IOMAP"] = "all";
        start.EnvironmentVariables["OUTLOOK_STORE"] = "outlook.xml";
        using (Process program = Process.Start(start))
        {
            program.StandardInput.Write(input);
            // Closing input ends it, so a prompt that reads finds end of input rather than
            // waiting.
            program.StandardInput.Close();
            // Standard error is read asynchronously while standard output is read to its end, so
            // neither pipe can fill and stall the program.
            var errorText = program.StandardError.ReadToEndAsync();
            string output = program.StandardOutput.ReadToEnd();
            program.WaitForExit();
            error = errorText.Result;
            return output;
        }
    }

    static XmlNodeList Contacts(string folder)
    {
        XmlDocument store = new XmlDocument();
        store.Load(Path.Combine(folder, "outlook.xml"));
        // "//contact" takes contacts across all stores and folders in document order and skips
        // distlist elements, so indexes match contact order.
        return store.SelectNodes("//contact");
    }

    [Fact]
    public void PhotoAttachesPicturesInAutomatchOrder()
    {
        string folder = NewFolder("<outlook><store name=\"Personal Folders\"><folder name=\"Contacts\"><distlist/>"
            + "<contact FirstName=\"Anna\" LastName=\"Rossi\"/>"
            + "<contact FirstName=\"Marco\" LastName=\"Bianchi\"/>"
            + "<contact LastName=\"Verdi\" CompanyName=\"ACME\"/>"
            + "<contact FirstName=\"Luca\" LastName=\"Neri\" CompanyName=\" ACME \" Categories=\"Clients\"/>"
            + "<contact FirstName=\"Sara\" LastName=\"Gallo\" Categories=\"Nobody; Clients ;VIP\"/>"
            + "<contact FirstName=\"J?o\" LastName=\"Ro*s\\s\"/>"
            + "<contact FirstName=\"Ugo\" LastName=\"Neri\" CompanyName=\"Zeta\" Picture=\"old.jpg\"/>"
            + "</folder></store></outlook>");
        // Absolute: with MONO_IOMAP=all, Debian's Mono 6.8 maps backslashes in File.Exists only in
        // an absolute path.
        string photos = Directory.CreateDirectory(Path.Combine(folder, "photos")).FullName;
        // Both "Rossi Anna" and "Anna Rossi" exist; the expected list shows the last-name-first
        // form is tried first.
        foreach (string name in new[] { "Rossi Anna", "Anna Rossi", "Marco Bianchi", "Verdi", "ACME", "Clients", "VIP", "Ross Jo" })
            File.WriteAllText(Path.Combine(photos, name + ".jpg"), "");

        string error;
        string output = Run(folder, "", out error, "photo", "photoFolder=" + photos, "contactsFolder=default");

        // The root path "\" plus "\" plus the store name gives "\\Personal Folders", then
        // "\Contacts" is added, which C# writes as "\\\\Personal Folders\\Contacts".
        Assert.Contains("Loading photo from [" + photos + "] to [\\\\Personal Folders\\Contacts](default)", output);
        // Expected per contact: Marco has only "Marco Bianchi"; Verdi, with no first name, takes
        // "Verdi" over his company; Luca's company " ACME " is trimmed and beats his category;
        // Sara's categories are split on ';', "Nobody" has no file, so "Clients"; "J?o Ro*s\s"
        // takes "Ross Jo".
        string[] expected = { "Rossi Anna", "Marco Bianchi", "Verdi", "ACME", "Clients", "Ross Jo" };
        XmlNodeList contacts = Contacts(folder);
        for (int i = 0; i < expected.Length; i++)
            Assert.Equal(photos + "\\" + expected[i] + ".jpg", ((XmlElement)contacts[i]).GetAttribute("Picture"));
        // Ugo has no matching file: he is reported, and his removed picture is not saved.
        Assert.EndsWith("Adding photos...\n-(Neri Ugo)(Zeta)\n", output);
        Assert.Equal("old.jpg", ((XmlElement)contacts[6]).GetAttribute("Picture"));
        Assert.Equal("", error);
    }

    [Fact]
    public void NoArgumentsUseTheFolderTypedAtThePrompt()
    {
        string folder = NewFolder("<outlook><store name=\"Personal Folders\">"
            + "<folder name=\"Contacts\"><contact FirstName=\"Anna\" LastName=\"Rossi\"/></folder>"
            + "<folder name=\"Friends\"><contact FirstName=\"Anna\" LastName=\"Rossi\"/></folder>"
            + "</store></outlook>");
        File.WriteAllText(Path.Combine(folder, "Rossi Anna.jpg"), "");

        string error;
        // With no arguments the program prompts, and the typed line names the Friends folder.
        string output = Run(folder, "\\\\Personal Folders\\Friends\n", out error);

        // Every store and folder path is listed, in file order, before the prompt.
        Assert.Contains("[\\\\Personal Folders]\n[\\\\Personal Folders\\Contacts]\n[\\\\Personal Folders\\Friends]\nContact Folder:", output);
        Assert.Contains("] to [\\\\Personal Folders\\Friends](\\\\Personal Folders\\Friends)", output);
        // Only the Friends copy of Anna Rossi gets the picture; the default Contacts folder is
        // untouched.
        Assert.False(((XmlElement)Contacts(folder)[0]).HasAttribute("Picture"));
        Assert.True(((XmlElement)Contacts(folder)[1]).HasAttribute("Picture"));
        Assert.Equal("", error);

        output = Run(folder, "\\\\Personal Folders\\Nowhere\n", out error);

        // Nothing follows the prompt on output; the unknown folder is reported on standard error.
        Assert.EndsWith("Contact Folder:", output);
        Assert.Equal("Contacts folder not found: [\\\\Personal Folders\\Nowhere]\n", error);
    }

    [Fact]
    public void SyncTwiceUpdatesWithoutDuplicates()
    {
        string folder = NewFolder("<outlook><store name=\"Personal Folders\"><folder name=\"Contacts\"/><folder name=\"Friends\"><distlist/></folder></store></outlook>");
        string source = "<contacts><contact id=\"7\"><FirstName>Anna</FirstName><LastName>Rossi</LastName><CompanyName>ACME</CompanyName><Categories>Clients; VIP</Categories></contact>"
            + "<contact id=\"8\"><FirstName>Marco</FirstName><LastName>Bianchi</LastName></contact></contacts>";
        File.WriteAllText(Path.Combine(folder, "source.xml"), source);
        string error;
        Run(folder, "", out error, "sync", "source.xml", "\\\\Personal Folders\\Friends");
        // The second run sees a changed company, so it must update the contact made by the first
        // run.
        File.WriteAllText(Path.Combine(folder, "source.xml"), source.Replace("ACME", "ACME Srl"));

        string output = Run(folder, "", out error, "sync", "source.xml", "\\\\Personal Folders\\Friends");

        Assert.Equal("Loading contacts from [source.xml] to [\\\\Personal Folders\\Friends](\\\\Personal Folders\\Friends)\n", output);
        XmlNodeList contacts = Contacts(folder);
        // Two contacts after two runs: the second run added none.
        Assert.Equal(2, contacts.Count);
        Assert.Equal("Friends", contacts[0].ParentNode.Attributes["name"].Value);
        Assert.Equal("ACME Srl", ((XmlElement)contacts[0]).GetAttribute("CompanyName"));
        Assert.Equal("Bianchi", ((XmlElement)contacts[1]).GetAttribute("LastName"));
        XmlDocument storage = new XmlDocument();
        storage.Load(Path.Combine(folder, "storage.xml"));
        Assert.Equal(2, storage.SelectNodes("/storage/contact").Count);
        Assert.Equal(((XmlElement)contacts[1]).GetAttribute("EntryID"), ((XmlElement)storage.SelectSingleNode("/storage/contact[@id='8']")).GetAttribute("EntryID"));
        Assert.Equal("", error);
    }

    [Fact]
    public void SyncReportsAMissingSourceOrFolderAndChangesNothing()
    {
        string store = "<outlook><store name=\"Personal Folders\"><folder name=\"Contacts\"><contact FirstName=\"Anna\"/></folder></store></outlook>";
        string folder = NewFolder(store);
        string error;

        // With no file named, the program is expected to look for contacts.xml, which does not
        // exist yet.
        string output = Run(folder, "", out error, "sync");

        Assert.Equal("", output);
        Assert.Contains("FileNotFoundException", error);
        Assert.Contains("contacts.xml", error);
        File.WriteAllText(Path.Combine(folder, "contacts.xml"), "<contacts><contact id=\"7\"><FirstName>Anna</FirstName></contact></contacts>");

        output = Run(folder, "", out error, "sync", "contacts.xml", "\\\\Personal Folders\\Nowhere");

        Assert.Equal("", output);
        Assert.Equal("Contacts folder not found: [\\\\Personal Folders\\Nowhere]\n", error);
        Assert.Equal(store, File.ReadAllText(Path.Combine(folder, "outlook.xml")));
        Assert.False(File.Exists(Path.Combine(folder, "storage.xml")));
    }

    [Fact]
    public void UnknownVerbPrintsUsageOnStandardError()
    {
        string error;
        // The store holds no stores at all, so printing usage needs none.
        string output = Run(NewFolder("<outlook/>"), "", out error, "bogus");

        Assert.Equal("", output);
        Assert.Contains("usage:", error);
        Assert.Contains(" photo [photoFolder=", error);
    }
}
