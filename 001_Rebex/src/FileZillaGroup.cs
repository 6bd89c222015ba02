using System;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;
#pragma warning disable

public class FileZillaGroup
{
    public string Name { get; set; }

    public DirectoryPermissionEntry[] Permissions { get; set; }

    public static FileZillaGroup ParseGroup(XElement element)
    {
        FileZillaGroup group;
        group = new FileZillaGroup();
        // A Group element without a Name attribute makes this throw NullReferenceException.
        group.Name = element.Attribute("Name").Value;
        group.Permissions = (from k in element.XPathSelectElements("./Permissions/Permission")
                 select DirectoryPermissionEntry.ParseEntry(k)).ToArray();
        return group;
    }

    public static FileZillaGroup[] ParseGroups(XDocument document)
    {
        // Matches Group elements that are direct children of a Groups element, at any depth in
        // the document (as the Users/User elements of the users).
        var ret = (from n in document.XPathSelectElements("//Groups/Group")
                   select ParseGroup(n)).ToArray();
        return ret;
    }
}
