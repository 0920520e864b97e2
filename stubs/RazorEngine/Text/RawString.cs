// A replacement for RazorEngine written for this project: it hands the work on to RazorLight.

using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Html;

namespace RazorEngine.Text
{
    /// <summary>
    /// Text a template writes as it is, without HTML/XML encoding: <c>@(new RawString(markup))</c>.
    /// (RazorLight's own <c>@Raw(markup)</c> does the same inside a template.)
    /// </summary>
    public sealed class RawString : IHtmlContent
    {
        private readonly string _value;

        public RawString(string value)
        {
            _value = value ?? string.Empty;
        }

        public void WriteTo(TextWriter writer, HtmlEncoder encoder)
        {
            writer.Write(_value);
        }

        public override string ToString() => _value;
    }
}
