/*
 * Fetches a page over HTTP or HTTPS, or loads it from a file, then prints each row of the table
 * whose id matches, cells joined by " | ", and exits with 1 when no such table exists.
 */
using System;
using ZenveMex.Scraping;

namespace Example
{
    public static class Program
    {
        // Prints the rows of the table with the given id: Program SOURCE TABLE_ID
        public static int Main(string[] args)
        {
            var scraper = new Scraper();
            // Only the http: and https: prefixes pick Get; any other argument, such as page.html,
            // is read as a local file path.
            var page = args[0].StartsWith("http:") || args[0].StartsWith("https:") ? scraper.Get(args[0]) : scraper.Load(args[0]);
            var rows = page.GetTableByAttrVal("id", args[1], true);
            if (rows == null)
            {
                Console.Error.WriteLine("No table with id \"{0}\" in {1}", args[1], args[0]);
                return 1;
            }
            foreach (var row in rows)
            {
                Console.WriteLine(string.Join(" | ", row));
            }
            return 0;
        }
    }
}
