// Stand-in for the host's plug-in API, written for this project.
using System.Xml.Linq;

namespace Brarovo.Front.Api.Data.Print;

/// <summary>A printer the host can print on.</summary>
public interface IPrinterQueueRef
{
}

/// <summary>A document to print, as markup.</summary>
public sealed class Document
{
    public XElement Markup { get; set; }
}
