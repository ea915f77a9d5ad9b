// A plain stand-in for Outlook's interop assembly (Microsoft.Office.Interop.Outlook), which no
// registry serves, for Outlook, the host that it drives, is not on these machines. It is no rebuild
// of Outlook: it holds only the members that this program calls, and keeps the stores, folders and
// contacts in one XML file, named by the environment variable OUTLOOK_STORE, else outlook.xml in the
// current directory:
// <outlook><store name="Personal Folders"><folder name="Contacts"><contact FirstName="Anna"
//   LastName="Rossi" CompanyName="ACME" Categories="Clients; VIP"/><distlist/></folder></store></outlook>
using System;
using System.Collections;
using System.IO;
using System.Xml;

namespace Microsoft.Office.Interop.Outlook
{
    public enum OlDefaultFolders { olFolderContacts = 10 }

    public enum OlItemType { olContactItem = 2 }

    public interface _Application
    {
        NameSpace GetNamespace(string Type);
    }

    public class Application : _Application
    {
        readonly NameSpace session;

        public Application()
        {
            string file = Environment.GetEnvironmentVariable("OUTLOOK_STORE");
            file = Path.GetFullPath(string.IsNullOrEmpty(file) ? "outlook.xml" : file);
            XmlDocument store = new XmlDocument();
            // A missing file reads as one store with an empty Contacts folder; the first Save
            // writes it.
            if (File.Exists(file))
                store.Load(file);
            else
                store.LoadXml("<outlook><store name=\"Personal Folders\"><folder name=\"Contacts\"/></store></outlook>");
            session = new NameSpace(new Folders(store.DocumentElement, "\\", file));
        }

        public NameSpace GetNamespace(string Type)
        {
            return session;
        }
    }

    public class ApplicationClass : Application
    {
    }

    public class NameSpace
    {
        internal NameSpace(Folders stores)
        {
            Folders = stores;
        }

        // The stores.
        public Folders Folders { get; }

        public void Logon(object Profile, object Password, object ShowDialog, object NewSession)
        {
        }

        // olFolderContacts, the one folder asked for: the first store's folder named Contacts.
        public MAPIFolder GetDefaultFolder(OlDefaultFolders FolderType)
        {
            Folders folders = Folders[1].Folders;
            for (int i = 1; i <= folders.Count; i++)
            {
                if (folders[i].element.GetAttribute("name") == "Contacts")
                    return folders[i];
            }
            throw new InvalidOperationException("The first store has no folder named Contacts");
        }
    }

    public class Folders
    {
        readonly XmlNodeList list;
        readonly string path;
        readonly string file;

        internal Folders(XmlElement parent, string path, string file)
        {
            list = parent.SelectNodes("store|folder");
            this.path = path;
            this.file = file;
        }

        public int Count => list.Count;

        // 1-based, as in Outlook.
        public MAPIFolder this[int Index] => new MAPIFolder((XmlElement)list[Index - 1], path, file);
    }

    public class MAPIFolder
    {
        internal readonly XmlElement element;
        internal readonly string file;

        internal MAPIFolder(XmlElement element, string parentPath, string file)
        {
            this.element = element;
            this.file = file;
            // "\\Store" for a store, "\\Store\Folder" for a folder in it.
            FullFolderPath = parentPath + "\\" + element.GetAttribute("name");
        }

        public string FullFolderPath { get; }

        public string FolderPath => FullFolderPath;

        public Folders Folders => new Folders(element, FullFolderPath, file);

        public Items Items => new Items(this);
    }

    public class Items : IEnumerable
    {
        readonly MAPIFolder folder;

        internal Items(MAPIFolder folder)
        {
            this.folder = folder;
        }

        public IEnumerator GetEnumerator()
        {
            foreach (XmlElement item in folder.element.SelectNodes("contact|distlist"))
                yield return item.Name == "contact" ? new ContactItem(folder, item) : (object)new DistListItem();
        }

        // A new contact, unsaved: it reaches the folder at its first Save.
        public object Add(object Type)
        {
            return new ContactItem(folder, null);
        }
    }

    // A distribution list, an item of a contacts folder that is no contact.
    public class DistListItem
    {
    }

    public class ContactItem
    {
        readonly MAPIFolder folder;
        XmlElement saved;
        // The contact as it is edited; Save copies it to the file.
        readonly XmlElement edit;

        internal ContactItem(MAPIFolder folder, XmlElement saved)
        {
            this.folder = folder;
            this.saved = saved;
            edit = saved == null ? folder.element.OwnerDocument.CreateElement("contact") : (XmlElement)saved.CloneNode(false);
        }

        // Given on the first Save.
        public string EntryID => edit.GetAttribute("EntryID");

        public string FirstName { get { return edit.GetAttribute("FirstName"); } set { edit.SetAttribute("FirstName", value); } }
        public string LastName { get { return edit.GetAttribute("LastName"); } set { edit.SetAttribute("LastName", value); } }
        public string CompanyName { get { return edit.GetAttribute("CompanyName"); } set { edit.SetAttribute("CompanyName", value); } }
        public string Categories { get { return edit.GetAttribute("Categories"); } set { edit.SetAttribute("Categories", value); } }

        public bool HasPicture => edit.HasAttribute("Picture");

        public void AddPicture(string Path)
        {
            if (!File.Exists(Path))
                throw new FileNotFoundException("Cannot add the picture", Path);
            edit.SetAttribute("Picture", Path);
        }

        public void RemovePicture()
        {
            if (!HasPicture)
                throw new InvalidOperationException("The contact has no picture");
            edit.RemoveAttribute("Picture");
        }

        public void Save()
        {
            if (!edit.HasAttribute("EntryID"))
                edit.SetAttribute("EntryID", Guid.NewGuid().ToString("N").ToUpperInvariant());
            if (saved == null)
                saved = (XmlElement)folder.element.AppendChild(edit.OwnerDocument.CreateElement("contact"));
            saved.RemoveAllAttributes();
            foreach (XmlAttribute attribute in edit.Attributes)
                saved.SetAttribute(attribute.Name, attribute.Value);
            saved.OwnerDocument.Save(folder.file);
        }
    }
}
