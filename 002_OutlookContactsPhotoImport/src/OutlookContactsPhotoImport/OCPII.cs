/*
 * Attaches JPEG photos to Outlook contacts through COM as a console program. Main builds an OCPsI,
 * which logs on to the MAPI namespace and loads an XML storage file if one exists, then dispatches
 * on the first argument: no argument or "photo" runs ImportPhotosFromFolder, "sync" runs
 * SyncContacts, and anything else prints usage. ImportPhotosFromFolder resolves a contacts folder
 * by default, by full path or by an interactive prompt. For each contact it tries a photo named
 * after the person, then the company, then each category, and saves only contacts that end up with
 * a picture.
 */
using System;
using System.Linq;
using System.Data.OleDb;
using System.IO;
using System.Xml;

using Outlook = Microsoft.Office.Interop.Outlook;
using Microsoft.Office.Interop.Outlook;


namespace OutlookContactsPhotoImport {
    class OCPsI {
        /// <summary>
        /// Only shown in the usage text.
        /// </summary>
        private static string VERSIONE = "2.0";

        private _Application appOutlook;
        NameSpace olNS;
        XmlDocument XMLGlobalStorage;

        /// <summary>
        /// Logon gets an empty profile name and null for its other arguments, so it must run before
        /// any folder lookup through olNS.
        /// </summary>
        public OCPsI(string GlobalStorage) {
            appOutlook = new ApplicationClass();
            olNS = appOutlook.GetNamespace("MAPI");
            olNS.Logon("", null, null, null);
            XMLGlobalStorage = new XmlDocument();
            // With no resolver, external DTDs or entities referenced by the storage file are not
            // fetched while loading.
            XMLGlobalStorage.XmlResolver = null;
            // A missing file leaves an empty document rather than throwing.
            if(File.Exists(GlobalStorage)) {
                XMLGlobalStorage.Load(GlobalStorage);
            }
        }
        public string OutlookStorageToDB(string ID) {
            return "";
        }

        public void SyncContact(Microsoft.Office.Interop.Outlook.MAPIFolder Contacts) {
        }
        public void SyncContacts(string XMLContactSource, string ContactsFolder) {
        }

        public void OutlookPrintFolders() {
            // Outlook folder collections are 1-based, hence starting at 1 with <=. Only top-level
            // stores and their direct subfolders are listed, and these printed paths are the
            // strings ImportPhotosFromFolder later matches.
            for(int i = 1; i <= appOutlook.GetNamespace("MAPI").Folders.Count; i++) {
                Microsoft.Office.Interop.Outlook.MAPIFolder iFolder = appOutlook.GetNamespace("MAPI").Folders[i];
                Console.WriteLine("[" + iFolder.FullFolderPath + "]");
                for(int j = 1; j <= iFolder.Folders.Count; j++) {
                    Microsoft.Office.Interop.Outlook.MAPIFolder jFolder = iFolder.Folders[j];
                    Console.WriteLine("[" + jFolder.FullFolderPath + "]");
                }

            }

        }
        /// <summary>
        /// ReadLine returns null at end of input, which the caller turns into "".
        /// </summary>
        string OutlookFolderChooser() {
            return Console.ReadLine();
        }
        public void ImportPhotosFromFolder(string PhotoPath, string contactFolder) {
            // An empty folder name triggers the interactive prompt; an empty answer then falls
            // through to the default contacts folder.
            if(contactFolder == "") {
                Console.WriteLine("Searching Folder...");
                OutlookPrintFolders();
                Console.Write("Contact Folder:");
                contactFolder = OutlookFolderChooser() ?? "";
            }
            // find contacts folder
            MAPIFolder folder = null;
            if(contactFolder == "" || contactFolder == "default") {
                folder = olNS.GetDefaultFolder(OlDefaultFolders.olFolderContacts);
            } else {
                // Only second-level folders are compared; if several match, the last one scanned
                // is kept.
                for(int i = 1; i <= appOutlook.GetNamespace("MAPI").Folders.Count; i++) {
                    Microsoft.Office.Interop.Outlook.MAPIFolder iFolder = appOutlook.GetNamespace("MAPI").Folders[i];
                    for(int j = 1; j <= iFolder.Folders.Count; j++) {
                        Microsoft.Office.Interop.Outlook.MAPIFolder jFolder = iFolder.Folders[j];
                        if(jFolder.FullFolderPath == contactFolder) {
                            folder = jFolder;
                        }
                    }
                }
            }
            if(folder == null) {
                Console.Error.WriteLine("Contacts folder not found: [" + contactFolder + "]");
                return;
            }
            Console.WriteLine("Loading photo from [" + PhotoPath + "] to [" + folder.FolderPath + "](" + contactFolder + ")");
            Items items = folder.Items;

            // finally go through each item in the Contacts folder
            Console.WriteLine("Adding photos...");
            // Only the folder's contacts are taken; other items such as distribution lists are skipped.
            foreach(ContactItem item in items.OfType<ContactItem>()) {
                bool changed = false;
                try {
                    // Any old picture is dropped first, with failures ignored. Save only runs when
                    // a picture is present afterwards, so a removal with no replacement is not
                    // saved here.
                    item.RemovePicture();
                } catch { }
                try {
                    //------ Photo Foto Logo -----
                    string FileName = "";
                    // Example: FirstName "Anna", LastName "Rossi" gives "Rossi Anna". With only
                    // one name set, that name alone is used.
                    if(item.FirstName != null && item.FirstName != "" && item.LastName != null && item.LastName != "") {
                        FileName = item.LastName + " " + item.FirstName;
                    } else {
                        if(item.LastName != null && item.LastName != "") {
                            FileName = item.LastName;
                        }
                        if(item.FirstName != null && item.FirstName != "") {
                            FileName = item.FirstName;
                        }

                    }
                    // The path is joined with a backslash, so PhotoPath should not end with a
                    // separator.
                    if(FileName != "" && File.Exists(PhotoPath + "\\" + FileName + ".jpg")) {
                        item.AddPicture(PhotoPath + "\\" + FileName + ".jpg");
                        changed = true;
                    }

                    //Company Company
                    string companyName = "";
                    // Company fallback, trimmed, tried only when the name lookup found no file.
                    if(!changed && item.CompanyName != null) {
                        companyName = item.CompanyName.Trim();
                        if(companyName != "" && File.Exists(PhotoPath + "\\" + companyName + ".jpg")) {
                            item.AddPicture(PhotoPath + "\\" + companyName + ".jpg");
                            changed = true;
                        }
                    }
                    if(!changed && item.Categories != null && item.Categories.Length > 0) {
                        // Example: Categories "Clients; Acme" tries "Clients.jpg" then "Acme.jpg",
                        // stopping at the first file found.
                        for(int i = 0; i < item.Categories.Split(';').Length && !changed; i++) {
                            companyName = item.Categories.Split(';')[i].Trim();
                            if(companyName != "" && File.Exists(PhotoPath + "\\" + companyName + ".jpg")) {
                                item.AddPicture(PhotoPath + "\\" + companyName + ".jpg");
                                changed = true;
                            }
                        }
                    }
                    // Contacts still without a picture are logged as "-(name)(last company or
                    // category tried)".
                    if(item.HasPicture) {
                        item.Save();
                    } else {
                        Console.WriteLine("-(" + FileName + ")(" + companyName + ")");
                    }

                } catch(System.Exception e) {
                    Console.Error.WriteLine(e.ToString());
                }
            }
        }
        /// <summary>
        /// The main thread runs in a single-threaded apartment for the COM calls.
        /// </summary>
        [STAThread]
        static void Main(string[] args) {
            OCPsI ocp = new OCPsI(Environment.CurrentDirectory + "\\storage.xml");
            // With no arguments, photos come from the current directory and the folder is chosen
            // interactively.
            if(args.Length < 1) {
                ocp.ImportPhotosFromFolder(Environment.CurrentDirectory, "");
            } else {
                string contactsFolder = "";
                switch(args[0].ToLower()) {
                    case "photo":
                        string photoFolder = Environment.CurrentDirectory;
                        
                        for(int i=1;i<args.Length;i++) {
                            // Option names match case-insensitively while the value keeps its
                            // case. Example: "PhotoFolder=C:\Pics" gives "C:\Pics". Both spellings
                            // of the prefix have the same length, so Substring cuts correctly.
                            if(args[i].ToLower().StartsWith("photofolder=")) {
                                photoFolder = args[i].Substring("photofolder=".Length);
                            }
                            if(args[i].ToLower().StartsWith("contactsfolder=")) {
                                contactsFolder = args[i].Substring("contactsFolder=".Length);
                            }
                        }
                        ocp.ImportPhotosFromFolder(photoFolder, contactsFolder);
                        break;
                    case "sync":
                        // Sync takes positional arguments: the source XML path, then the contacts
                        // folder.
                        string contactSourceXML = Environment.CurrentDirectory+"\\contacts.xml";
                        if(args.Length>1) {
                            contactSourceXML = args[1];
                        }
                        if(args.Length>2) {
                            contactsFolder = args[2];
                        }
                        ocp.SyncContacts(contactSourceXML, contactsFolder);
                        break;
                    default:
                        Console.Error.WriteLine("OutlookContactsPhotoImport " + VERSIONE + " usage:");
                        Console.Error.WriteLine(" photo [photoFolder="+Environment.CurrentDirectory+"] [contactsFolder=default]");
                        break;
                }
            }
        }
    }
}
