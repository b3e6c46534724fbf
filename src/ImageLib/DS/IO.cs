/*
 * Builds a multi-channel image from a DS file that lists single-page TIFF files. DSContents
 * collects the listed paths relative to the DS file's folder. read loads them concurrently through
 * the TIFF reader, tags each page with its source file, and folds their verification states into
 * one for the resulting Image.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using static CALTADEX.ImageLib.Cytiva.CytivaHash;
using Internal = CALTADEX.ImageLib;

namespace CALTADEX.ImageLib.DS
{
    public static class IO {

    public static async Task<string[]> DSContents(string dspath) 
    {
        using var reader = new StreamReader(dspath);
        var l  = await reader.ReadLineAsync();
        var paths = new List<string>();
        while (l != null) {
            // Only lines starting with UNSEP_CHANNEL or SEP_CHANNEL count, so "SEP_CHANNEL =
            // red.tif" yields "red.tif" joined to the DS folder. A line with no '=' has no second
            // part and is skipped.
            if (l.StartsWith("UNSEP_CHANNEL") || l.StartsWith("SEP_CHANNEL")) 
            {
                var parts = l.Split('=');
                var part = parts?.ElementAtOrDefault(1)?.Trim();
                if (part != null) 
                {
                    var rel = Path.Combine(Path.GetDirectoryName(dspath), part);
                    paths.Add(rel);
                }
            }
            l = await reader.ReadLineAsync();
        }
	    return paths.ToArray();
    }

    public static async Task<Internal.Image> read(string dspath) {

        //decription http://www.file-extensions.org/imgview/extension-ds-file-windsor-mini-projects
        
        Internal.Image[] pages = await Task.WhenAll((await DSContents(dspath)).Select(async (path) => {
            var tif = await TIFF.IO.read(path);
            var name = Path.GetFileNameWithoutExtension(path);
            // A multi-page file throws NotSupportedException, which fails the whole read once
            // WhenAll is awaited; WhenAll keeps the results in listed path order.
            if (tif.page.Length > 1)
                throw new NotSupportedException("TIFF files composed into DS must be single page");
            tif.page[0].name = name;
            tif.page[0].filepath = path;
            tif.page[0].metadata.Add("ds-src-filename",path);
            return tif;
        }));

        var verifications = pages.Select(x => x.cyverification).ToArray();
        // Any None or NotApplicable page makes the result NotApplicable. Otherwise all Verified
        // gives Verified, and a mix such as Verified plus NotVerified gives NotVerified. With no
        // pages, All is true and the result is Verified.
        var verf = verifications.Any(x => x == Verification.None || x == Verification.NotApplicable) ? Verification.NotApplicable
            : verifications.All(x => x == Verification.Verified ) ? Verification.Verified
            : Verification.NotVerified;
        
        return new Internal.Image("TIFF", dspath, [.. pages.Select(x => x.page[0])], verf);
        
    }
}
}
