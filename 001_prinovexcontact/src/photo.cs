/*
 * Gives an Outlook contact a picture by looking for a matching .jpg file in one folder. The static
 * automatch method first clears any existing picture. It then tries file names built from the
 * person's name, then the trimmed company name, then each semicolon-separated category in order,
 * and stops at the first file that exists. Exceptions during matching are written to standard
 * error.
 */
using Microsoft.Office.Interop.Outlook;
using System;
using System.IO;


namespace prinovex.contact
{
    public class photo
    {
        /// <summary>
        /// PhotoPath is joined to file names with a backslash. The return value is HasPicture read
        /// at the end, not the local hasPhoto flag.
        /// </summary>
        public static bool automatch(ContactItem olContact, string PhotoPath)
        {
            bool hasPhoto = false;
            try 
            {
                // Failures here are swallowed, so a contact that has no picture still goes on to
                // matching.
                olContact.RemovePicture();
            }
            catch 
            {
            }

            try
            {                
                // photo per First and Last Name
                string szname = "";


                // Serial Name sind Last und First. Displayname setzt sich aus First Name und Last Name zusammen
              
                string displayName = "";

                // For LastName "Berg" and FirstName "Anna", szname becomes "Berg Anna" and
                // displayName "Anna Berg", so "Berg Anna.jpg" is tried before "Anna Berg.jpg".
                if (olContact.FirstName != null && olContact.FirstName != "" && olContact.LastName != null && olContact.LastName != "")
                {
                    szname = olContact.LastName + " " + olContact.FirstName;
                    displayName = olContact.FirstName + " " + olContact.LastName;
                }
                else
                {
                    // When only one name is set, szname takes that name and displayName stays
                    // empty.
                    if (olContact.LastName != null && olContact.LastName != "")
                       szname = olContact.LastName;
                    
                    if (olContact.FirstName != null && olContact.FirstName != "")
                        szname = olContact.FirstName;
                }

                if (szname != "")
                {
                    // Strips ?, * and backslash from szname, since these cannot appear in a
                    // Windows file name.
                    szname = szname.Replace("?", "");
                    szname = szname.Replace("*", "");
                    szname = szname.Replace(@"\", "");

                    if (File.Exists(PhotoPath + "\\" + szname + ".jpg"))
                    {
                        olContact.AddPicture(PhotoPath + "\\" + szname + ".jpg");
                        hasPhoto = true;
                    }
                    else if (File.Exists(PhotoPath + "\\" + displayName + ".jpg"))
                    {
                        olContact.AddPicture(PhotoPath + "\\" + displayName + ".jpg");
                        hasPhoto = true;
                    }
                }

                // photo per Company
                string company_name = "";

                // The company name is tried only when no name-based file matched.
                if (!hasPhoto)
                {

                    if (olContact.CompanyName != null)
                    {
                        company_name = olContact.CompanyName.Trim();
                        if (company_name != "" && File.Exists(PhotoPath + "\\" + company_name + ".jpg"))
                        {
                            olContact.AddPicture(PhotoPath + "\\" + company_name + ".jpg");
                            hasPhoto = true;
                        }
                    }
                }

                if (!hasPhoto)
                {
                    if (olContact.Categories != null && olContact.Categories.Length > 0)
                    {
                        int zindex = 0;
                        // Categories is split again on each pass, and the loop ends at the first
                        // category with a file. For "Clients; Acme" it tries "Clients.jpg" and
                        // then "Acme.jpg".
                        while (zindex < olContact.Categories.Split(';').Length && !hasPhoto)
                        {
                            company_name = olContact.Categories.Split(';')[zindex].Trim();
                            if (company_name != "" && File.Exists(PhotoPath + "\\" + company_name + ".jpg"))
                            {
                                olContact.AddPicture(PhotoPath + "\\" + company_name + ".jpg");
                                hasPhoto = true;
                            }
                            zindex++;
                        }
                    }
                }

                // Save runs only when a picture is present. Otherwise the log shows szname and the
                // last company or category that was tried.
                if (olContact.HasPicture)
                {
                    olContact.Save();
                }
                else
                {
                    System.Console.WriteLine("-(" + szname + ")(" + company_name + ")");
                }

            }
            catch (Exception ex)
            {
                System.Console.Error.WriteLine(ex.ToString());
            }

            return olContact.HasPicture;
        }
    }
}
