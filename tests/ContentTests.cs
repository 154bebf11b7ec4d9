/*
 * Exercises the page-content model with no server or workbook. It covers status texts, serialized
 * rows where each cell's style is sent only as its change from the cell before, merging of cell
 * deltas, growing a grid by deltas, and sealing JSON with a folder's key. The class has no
 * collection attribute, so it is not tied to the server collection's shared setup.
 */
using System.Collections.Generic;
using System.Linq;
using ixverio;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace tests
{
    public class ContentTests
    {
        [Fact]
        public void StatusTextsFollowTheCode()
        {
            // The text follows the status code and the flag. NotFound with the flag set reads as a
            // missing page, and with the flag cleared as a user who is not logged in. A third
            // argument replaces the text outright.
            Assert.Equal("Success!", new iPPStatus(System.Net.HttpStatusCode.OK, true).ToString());
            Assert.Equal("Page not found", new iPPStatus(System.Net.HttpStatusCode.NotFound, true).ToString());
            Assert.Equal("The user you are trying accessing is not logged in", new iPPStatus(System.Net.HttpStatusCode.NotFound, false).ToString());
            Assert.Equal("custom", new iPPStatus(System.Net.HttpStatusCode.BadRequest, true, "custom").ToString());
        }

        [Fact]
        public void DeltaStylesKeepOnlyChangesAndRebuildFullStyles()
        {
            var content = new Content(1, 3) { Page = JsonConvert.DeserializeObject<Page>("{}") };
            var bold = new Dictionary<string, string> { { "bold", "1" } };
            var boldRed = new Dictionary<string, string> { { "bold", "1" }, { "color", "red" } };
            content[0, 0] = new Cell { Value = "a", Styles = bold };
            content[0, 1] = new Cell { Value = "b", Styles = boldRed };
            // C gets its own copy of B's dictionary, so equal styles must be recognised by
            // content, not by reference.
            content[0, 2] = new Cell { Value = "c", Styles = new Dictionary<string, string>(boldRed) };

            // Worked case: A has bold, and B has bold plus red, so B's serialized style is only
            // {color:red}. C matches B, so its style key is left out entirely.
            var row = JObject.Parse(content.Serialize())["content"][0];
            Assert.Equal("{\"color\":\"red\"}", row[1]["style"].ToString(Formatting.None));
            Assert.Null(row[2]["style"]);

            var back = JsonConvert.DeserializeObject<Content>(content.Serialize());
            // The deserialized cells hold only these deltas. PopulateFullStyles rebuilds the full
            // styles, after which all three cells must equal the originals by value.
            back.PopulateFullStyles();
            Assert.True(Enumerable.Range(0, 3).All(col => back[0, col].Equals(content[0, col])));
        }

        [Fact]
        public void DeltaMergingReplacesTheSameCellAndKeepsOthers()
        {
            var pending = new DeltaContent();
            pending.AddOrUpdate(new CellRef { Row = 0, Col = 1, Cell = new Cell { Value = "old" } });
            var newer = new DeltaContent();
            newer.AddOrUpdate(new CellRef { Row = 0, Col = 1, Cell = new Cell { Value = "new" } });
            newer.AddOrUpdate(new CellRef { Row = 3, Col = 0, Cell = new Cell { Value = "other" } });
            // Merging works by row and column: the newer "new" replaces "old" at 0,1, and the cell
            // at 3,0 is added.
            pending.ApplyDeltas(newer);

            Assert.Equal(new[] { "0,1=new", "3,0=other" }, pending.ToList().Select(c => c.Row + "," + c.Col + "=" + c.Cell.Value));
            // MaxRow is the largest row index seen, 3, not a count of cells.
            Assert.Equal(3, pending.MaxRow);
        }

        [Fact]
        public void NewCellsAreSeparateDeltasOnlyGrowTheGridAndEqualsReadsTheResizedCells()
        {
            // A new grid holds a Cell in every slot, so an untouched slot reads as a null Value
            // instead of throwing.
            var content = new Content(2, 3) { Page = JsonConvert.DeserializeObject<Page>("{}") };
            content[0, 0].Value = "a";
            Assert.Null(content[1, 2].Value);

            var deltas = new DeltaContent();
            deltas.AddOrUpdate(new CellRef { Row = 3, Col = 0, Cell = new Cell { Value = "d" } });
            // A delta at row 3 grows the 2x3 grid to 4 rows (largest row 3 plus one). The columns
            // stay at 3, and earlier values survive.
            content.ApplyDeltas(deltas);
            Assert.Equal(new[] { 4, 3 }, new[] { content.Rows, content.Cols });
            Assert.Equal("a", content[0, 0].Value);

            content.Serialize();
            // Rows is enlarged to 5 after Serialize. Equals must compare the resized cells, so
            // content's empty row 4 differs from other's "z".
            content.Rows = 5;
            var other = new Content(5, 3);
            other[0, 0] = content[0, 0];
            other[3, 0] = content[3, 0];
            other[4, 0] = new Cell { Value = "z" };
            Assert.False(content.Equals(other));
        }

        [Fact]
        public void EncryptedJsonOpensOnlyWithTheFolderKey()
        {
            var folder = JsonConvert.DeserializeObject<Folder>("{\"name\":\"KeyTest\"}");
            folder.API = null;
            // The key is stored in the folder under name k with secret "right". API is cleared
            // before that.
            folder.Keys.Add(new EncryptionKey("k", "right"), false);
            // The page names key k and encryption type 1. Setting Folder next gives EncryptJson
            // the folder that holds that key.
            var page = JsonConvert.DeserializeObject<Page>("{\"encryption_type_to_use\":1,\"encryption_key_to_use\":\"k\"}");
            page.Folder = folder;

            string sealedJson = EncryptionHelper.EncryptJson("[[{\"value\":\"x\"}]]", page);
            Assert.Equal("[[{\"value\":\"x\"}]]", EncryptionHelper.DecryptJson(sealedJson, new EncryptionKey("k", "right")));
            // Only the secret differs from the key above, so a wrong secret alone must keep the
            // plain text from coming back.
            Assert.NotEqual("[[{\"value\":\"x\"}]]", EncryptionHelper.DecryptJson(sealedJson, new EncryptionKey("k", "wrong")));
        }
    }
}
