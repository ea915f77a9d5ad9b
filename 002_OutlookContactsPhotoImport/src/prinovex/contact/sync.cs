/*
 * Command-line tool that drives Outlook through COM interop. It either hands every contact of a
 * chosen contacts folder to photo.automatch along with a photo folder, or copies contacts from an
 * XML source into a folder. A sync object logs on to MAPI once in its constructor and keeps an XML
 * link store, storage.xml in the working directory, that pairs source ids with Outlook EntryIDs.
 * Main parses the command, then both paths resolve a folder name through OutlookGetFolder and stop
 * quietly when it yields null. For sync, SyncContacts loads the source into XMLContacts before
 * SyncContact reads it, and SyncContact rewrites the link store after updating Outlook.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime;
using System.IO;
using System.IO.Compression;
using System.Drawing.Imaging;
using Microsoft.Office.Interop.Outlook;
using System.Xml;
namespace prinovex.contact
{
    class sync
    {
        /// <summary>
        /// Shown only in the usage text.
        /// </summary>
        static string VERSIONE = "2.0";
        Microsoft.Office.Interop.Outlook._Application appOutlook;
        Microsoft.Office.Interop.Outlook.NameSpace olNS;
        /// <summary>
        /// Link store: a root element holding contact elements, each with an id attribute for the
        /// source id and an EntryID attribute for the Outlook item. It starts empty when the file
        /// is missing.
        /// </summary>
        System.Xml.XmlDocument XMLGlobalStorage;
        string XMLGlobalStorageFile;
        /// <summary>
        /// Set by SyncContacts and read by SyncContact, so SyncContact must not be called before
        /// SyncContacts has loaded a source.
        /// </summary>
        System.Xml.XmlDocument XMLContacts;
        public sync(string GlobalStorage)
        {
            XMLGlobalStorageFile = GlobalStorage;
            appOutlook = new Microsoft.Office.Interop.Outlook.Application();
            olNS = appOutlook.GetNamespace("MAPI");
            // Logs on to MAPI before any folder is read; the profile name is empty and the other
            // arguments are left unset.
            olNS.Logon("", null, null, null);
            XMLGlobalStorage = new XmlDocument();
            // With a null resolver, external entities and DTDs referenced by the file are not
            // fetched.
            XMLGlobalStorage.XmlResolver = null;
            if (File.Exists(GlobalStorage))
            {
                XMLGlobalStorage.Load(GlobalStorage);
            }
        }
        // The source id that storage.xml links to the Outlook EntryID ID, "" when there is none.
        public string OutlookStorageToDB(string ID)
        {
            foreach (XmlElement link in XMLGlobalStorage.GetElementsByTagName("contact"))
            {
                if (link.GetAttribute("EntryID") == ID)
                {
                    return link.GetAttribute("id");
                }
            }
            return "";
        }
        public void SyncContact(Microsoft.Office.Interop.Outlook.MAPIFolder Contacts)
        {
            // The folder's contacts by the source id that they are linked to; contacts that the
            // source doesn't list are left alone.
            Dictionary<string, ContactItem> linked = new Dictionary<string, ContactItem>();
            // OfType skips items that are not ContactItem, such as distribution lists. If two
            // contacts link to the same id, the one seen later is kept.
            foreach (ContactItem olContact in Contacts.Items.OfType<ContactItem>())
            {
                string id = OutlookStorageToDB(olContact.EntryID);
                if (id != "")
                {
                    linked[id] = olContact;
                }
            }
            // A new or empty store gets its storage root here, before any link is appended to
            // DocumentElement.
            if (XMLGlobalStorage.DocumentElement == null)
            {
                XMLGlobalStorage.AppendChild(XMLGlobalStorage.CreateElement("storage"));
            }
            foreach (XmlElement source in XMLContacts.SelectNodes("/contacts/contact"))
            {
                ContactItem olContact;
                // Example: a source id of 7 that is linked to an existing contact updates that
                // contact, while an id of 8 with no link adds a new contact and, after saving it,
                // a link.
                bool isNew = !linked.TryGetValue(source.GetAttribute("id"), out olContact);
                if (isNew)
                {
                    olContact = (ContactItem)Contacts.Items.Add(OlItemType.olContactItem);
                }
                // A missing child element sets the field to an empty string, which clears any
                // value the contact had.
                olContact.FirstName = source["FirstName"]?.InnerText ?? "";
                olContact.LastName = source["LastName"]?.InnerText ?? "";
                olContact.CompanyName = source["CompanyName"]?.InnerText ?? "";
                olContact.Categories = source["Categories"]?.InnerText ?? "";
                // Saved before the link is written, because a new Outlook item gets its EntryID
                // only once it is saved.
                olContact.Save();
                if (isNew)
                {
                    XmlElement link = XMLGlobalStorage.CreateElement("contact");
                    link.SetAttribute("id", source.GetAttribute("id"));
                    link.SetAttribute("EntryID", olContact.EntryID);
                    XMLGlobalStorage.DocumentElement.AppendChild(link);
                }
            }
            // Links are written once, after all contacts. An exception in the loop leaves the file
            // as it was, though contacts already saved stay in Outlook.
            XMLGlobalStorage.Save(XMLGlobalStorageFile);
        }

        public void SyncContacts(string XMLContactSource, string ContactsFolder)
        {
            XMLContacts = new XmlDocument();
            XMLContacts.XmlResolver = null;
            try
            {
                XMLContacts.Load(XMLContactSource);
            }
            catch (System.Exception ex)
            {
                // A missing source or one that is not XML changes nothing.
                Console.Error.WriteLine(ex.ToString());
                return;
            }
            Microsoft.Office.Interop.Outlook.MAPIFolder ContactFolder = OutlookGetFolder(ContactsFolder);
            if (ContactFolder == null)
            {
                // OutlookGetFolder has already reported a folder that was not found.
                return;
            }
            Console.WriteLine("Loading contacts from [" + XMLContactSource + "] to [" + ContactFolder.FolderPath + "](" + ContactsFolder + ")");
            SyncContact(ContactFolder);
        }
        public void OutlookPrintFolders()
        {

            // Outlook collections are 1-based, hence i runs from 1 to Count. Only stores and their
            // direct subfolders are printed, the same two levels that OutlookGetFolder searches.
            for (int i = 1; i <= appOutlook.GetNamespace("MAPI").Folders.Count; i++)
            {
                Microsoft.Office.Interop.Outlook.MAPIFolder currentParentFolder = appOutlook.GetNamespace("MAPI").Folders[i];
                Console.WriteLine("[" + currentParentFolder.FullFolderPath + "]");
                for (int j = 1; j <= currentParentFolder.Folders.Count; j++)
                {
                    Microsoft.Office.Interop.Outlook.MAPIFolder currentFolder = currentParentFolder.Folders[j];
                    Console.WriteLine("[" + currentFolder.FullFolderPath + "]");
                }
            }

        }
        string OutlookFolderChooser()
        {
            // Returns null at end of input; ImportPhotosFromFolder turns that into an empty name.
            return Console.ReadLine();
        }
        Microsoft.Office.Interop.Outlook.MAPIFolder OutlookGetFolder(string contactFolder)
        {
            Microsoft.Office.Interop.Outlook.MAPIFolder ContactFolder = null;
            // Both "" and "default" pick the default contacts folder with no lookup and no
            // not-found message.
            if (contactFolder == "" || contactFolder == "default")
            {
                ContactFolder = olNS.GetDefaultFolder(OlDefaultFolders.olFolderContacts);
            }
            else
            {
                for (int i = 1; i <= appOutlook.GetNamespace("MAPI").Folders.Count; i++)
                {
                    Microsoft.Office.Interop.Outlook.MAPIFolder currentParentFolder = appOutlook.GetNamespace("MAPI").Folders[i];
                    
                    for (int j = 1; j <= currentParentFolder.Folders.Count; j++)
                    {
                        Microsoft.Office.Interop.Outlook.MAPIFolder currentFolder = currentParentFolder.Folders[j];
                        // The match is exact and case-sensitive, and only two levels deep. When
                        // several folders match, the last one wins; when none does, that is
                        // reported and ContactFolder stays null.
                        if (currentFolder.FullFolderPath == contactFolder)
                        {
                            ContactFolder = currentFolder;
                        }
                    }
                }
                if (ContactFolder == null)
                {
                    Console.Error.WriteLine("Contacts folder not found: [" + contactFolder + "]");
                }
            }
            return ContactFolder;
        }
        public void ImportPhotosFromFolder(string PhotoPath,string contactFolder)
        {
            // An empty folder name lists the folders and prompts; the answer is the folder used
            // below, and an end of input with no answer counts as empty.
            if (contactFolder == "") 
            {
                Console.WriteLine("Searching Folder...");
                OutlookPrintFolders();

                Console.Write("Contact Folder:");
                contactFolder = OutlookFolderChooser() ?? "";
            }
            Microsoft.Office.Interop.Outlook.MAPIFolder ContactFolder = OutlookGetFolder(contactFolder);
            if (ContactFolder == null)
            {
                return;
            }

            Console.WriteLine("Loading photo from [" + PhotoPath + "] to [" + ContactFolder.FolderPath+"](" + contactFolder + ")");
            
            Microsoft.Office.Interop.Outlook.Items outlookItems = ContactFolder.Items;
            Console.WriteLine("Adding photos...");
            // Every contact in the folder, other items such as distribution lists skipped, is
            // handed to photo.automatch together with the photo folder.
            foreach (Microsoft.Office.Interop.Outlook.ContactItem contact in outlookItems.OfType<Microsoft.Office.Interop.Outlook.ContactItem>())
            {
                photo.automatch(contact, PhotoPath);
            }

        }
        /// <summary>
        /// Runs the main thread in a single-threaded COM apartment for the Outlook interop objects
        /// created on it.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            string olFolder = "";            
            sync Program = new sync(Environment.CurrentDirectory + "\\storage.xml");

            // With no arguments, photos are read from the working directory and the folder is
            // asked for interactively.
            if (args.Length < 1)
            {
                Program.ImportPhotosFromFolder(Environment.CurrentDirectory, "");
                return;
            }
            // The command word is matched case-insensitively.
            switch (args[0].ToLower()) {
                case "photo":
                    string photoFolder = Environment.CurrentDirectory;
                    int i = 1;
                    while (i < args.Length)
                    {
                        // Prefixes match in any case while the value keeps its own case. The two
                        // spellings of each prefix have the same length, so either one cuts
                        // correctly: PhotoFolder=pics gives photoFolder "pics". Other arguments
                        // are ignored, and a repeated key keeps its last value.
                        if (args[i].ToLower().StartsWith("photofolder="))
                        {
                            photoFolder = args[i].Substring("photofolder=".Length);
                        }
                        if (args[i].ToLower().StartsWith("contactsfolder="))
                        {
                            olFolder = args[i].Substring("contactsFolder=".Length);
                        }
                        i++;
                    }
                    // An olFolder that is still empty here makes ImportPhotosFromFolder list the
                    // folders and prompt.
                    Program.ImportPhotosFromFolder(photoFolder,olFolder);
                    break;
                case "sync":
        
                    // The arguments are positional: source file, then folder path. With no folder
                    // given, olFolder stays empty and OutlookGetFolder takes the default contacts
                    // folder without prompting.
                    string XMLContactSourceFile = Environment.CurrentDirectory + "\\contacts.xml";

                    if (args.Length > 1)
                    {
                        XMLContactSourceFile = args[1];
                    }

                    if (args.Length > 2)
                    {
                        olFolder = args[2];
                    }

                    Program.SyncContacts(XMLContactSourceFile, olFolder);
                    break;
                default:
                    // Any other command prints usage and does nothing else.
                    Console.Error.WriteLine("OutlookContactsPhotoImport "+VERSIONE+" usage:");
                    Console.Error.WriteLine(" photo [photoFolder=" + Environment.CurrentDirectory + "] [contactsFolder=default]");
                    break;
            }
        }

    }
}
