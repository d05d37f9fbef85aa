// Small replacement of the HttpMultipartParser library, written from its callers in this
// repository (WebSrv scan callbacks); only what they call is here. The parts are read with
// Microsoft.AspNetCore.WebUtilities' MultipartReader from the shared framework.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Net.Http.Headers;

namespace HttpMultipartParser
{
    /// <summary>
    /// A multipart/form-data body split into its parts, in the order sent. A part is a file if its
    /// Content-Disposition has a filename (or filename*), its Content-Type is
    /// application/octet-stream, or it has no name; every other part is a parameter.
    /// </summary>
    public class MultipartFormDataParser
    {
        private readonly List<FilePart> files = new List<FilePart>();
        private readonly List<ParameterPart> parameters = new List<ParameterPart>();

        public IReadOnlyList<FilePart> Files
        {
            get { return files; }
        }

        public IReadOnlyList<ParameterPart> Parameters
        {
            get { return parameters; }
        }

        private MultipartFormDataParser()
        {
        }

        /// <summary>
        /// Reads the whole stream. File data is kept in memory; parameters are decoded with
        /// encoding. Throws if the stream does not hold parts separated by the boundary.
        /// </summary>
        public static MultipartFormDataParser Parse(Stream stream, string boundary, Encoding encoding)
        {
            MultipartFormDataParser parser = new MultipartFormDataParser();
            MultipartReader reader = new MultipartReader(boundary, stream);

            MultipartSection section;
            while ((section = reader.ReadNextSectionAsync().GetAwaiter().GetResult()) != null)
            {
                ContentDispositionHeaderValue disposition = section.GetContentDispositionHeader();
                string name = disposition == null ? null : HeaderUtilities.RemoveQuotes(disposition.Name).Value;
                string fileName = null;
                if (disposition != null)
                {
                    if (disposition.FileNameStar.HasValue)
                    {
                        fileName = disposition.FileNameStar.Value;
                    }
                    else if (disposition.FileName.HasValue)
                    {
                        fileName = HeaderUtilities.RemoveQuotes(disposition.FileName).Value;
                    }
                }

                MemoryStream data = new MemoryStream();
                section.Body.CopyTo(data);
                data.Position = 0;

                if (fileName != null || string.IsNullOrEmpty(name)
                    || (section.ContentType != null && section.ContentType.StartsWith("application/octet-stream", StringComparison.OrdinalIgnoreCase)))
                {
                    parser.files.Add(new FilePart(name ?? string.Empty, fileName ?? string.Empty,
                        string.IsNullOrEmpty(section.ContentType) ? "text/plain" : section.ContentType, data));
                }
                else
                {
                    parser.parameters.Add(new ParameterPart(name, encoding.GetString(data.ToArray())));
                }
            }

            return parser;
        }
    }

    public class FilePart
    {
        public string Name { get; }
        /// <summary>Empty when the part has no filename.</summary>
        public string FileName { get; }
        /// <summary>"text/plain" when the part has no Content-Type.</summary>
        public string ContentType { get; }
        /// <summary>The part's bytes, positioned at 0.</summary>
        public Stream Data { get; }

        public FilePart(string name, string fileName, string contentType, Stream data)
        {
            Name = name;
            FileName = fileName;
            ContentType = contentType;
            Data = data;
        }
    }

    public class ParameterPart
    {
        public string Name { get; }
        public string Data { get; }

        public ParameterPart(string name, string data)
        {
            Name = name;
            Data = data;
        }
    }
}
