/*
 * Pairs a content stream with its suggested file name. The window disposes the stream after
 * saving.
 */
using System.IO;

namespace DorroRel.Models;
public class MirinoFileStream
{
	public Stream fileStream { get; set; }
	public string fileName { get; set; }
    public MirinoFileStream(Stream fileStream, string fileName)
    {
        this.fileStream = fileStream;
		this.fileName = fileName;
    }

    public MirinoFileStream() { }
}
