/*
 * Checks RestoreBase, built from a backup file path, and the RestoreBases list: how the database
 * name is derived and bracketed, how a percentage maps to a status, text and rate, when renaming
 * resets the state, which paths Add refuses and which items RestoreSkip marks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using caldeTix.Model;
using Xunit;

namespace Tests
{
    public class CaldeTixTests
    {
        [Fact]
        public void RestoreBaseNamesItselfFromTheFileAndBracketsTheName()
        {
            var item = new RestoreBase("/backup/Sales.full.bak");
            // Only the last extension is cut, so "Sales.full.bak" keeps "Sales.full".
            Assert.Equal("Sales.full", item.BaseName);
            Assert.Equal("[Sales.full]", item.BaseNameBracket);
            Assert.True(item.IsSelected);
            Assert.Equal(EBaseRestore.Notstarted, item.Status);

            // Brackets are added only where missing: a lone leading bracket gets its closing one,
            // a fully bracketed name stays as is, and an empty name gives null.
            item.BaseName = "[Sales";
            Assert.Equal("[Sales]", item.BaseNameBracket);
            item.BaseName = "[Sales]";
            Assert.Equal("[Sales]", item.BaseNameBracket);
            item.BaseName = string.Empty;
            Assert.Null(item.BaseNameBracket);
        }

        [Fact]
        public void RestoreBaseStatusTextRateAndPercentEdges()
        {
            var item = new RestoreBase("/backup/Sales.bak");
            // Negative values fall in the lowest bucket, 37.5 is rounded down to Restore35, and
            // everything from 95 up, even 150 and NaN, lands in Restore95.
            var cases = new Dictionary<float, EBaseRestore>
            {
                { -1f, EBaseRestore.RestoreLess5 }, { 4.9f, EBaseRestore.RestoreLess5 }, { 5f, EBaseRestore.Restore5 },
                { 37.5f, EBaseRestore.Restore35 }, { 95f, EBaseRestore.Restore95 }, { 150f, EBaseRestore.Restore95 },
                { float.NaN, EBaseRestore.Restore95 },
            };
            foreach (var pair in cases)
            {
                item.SetStatusPercent(pair.Key);
                Assert.Equal(pair.Value, item.Status);
            }

            item.SetStatusPercent(37.5f);
            Assert.Equal("restoring... (35%)", item.StatusText);
            Assert.Equal(35, item.StatusRate);
            // Below 5 percent the rate is 0 and the text says "less than 5%".
            item.SetStatusPercent(1);
            Assert.Equal("restoring... (less than 5%)", item.StatusText);
            Assert.Equal(0, item.StatusRate);
            item.Status = EBaseRestore.Success;
            Assert.Equal(("success", 100), (item.StatusText, item.StatusRate));
            item.Status = EBaseRestore.Error;
            Assert.Equal(("error", 0), (item.StatusText, item.StatusRate));
        }

        [Fact]
        public void RenamingResetsStatusAndError()
        {
            var item = new RestoreBase("/backup/", "Sales.bak");
            item.Status = EBaseRestore.Error;
            item.RestoreException = new Exception("failed");

            // "Sales" is the name already derived from "Sales.bak", so setting it changes nothing
            // and the error state survives.
            item.BaseName = "Sales";
            Assert.Equal(EBaseRestore.Error, item.Status);
            Assert.NotNull(item.RestoreException);

            // A change in letter case alone counts as a rename, which resets the status and clears
            // the exception.
            item.BaseName = "sales";
            Assert.Equal(EBaseRestore.Notstarted, item.Status);
            Assert.Null(item.RestoreException);
        }

        [Fact]
        public void RestoreBasesAddSkipsEmptyDuplicateAndNamelessPaths()
        {
            var bases = new RestoreBases();
            // Null, empty and a folder path without a file name are refused and an exact duplicate
            // is dropped, but a path differing only in case is kept.
            bases.Add(null);
            bases.Add(string.Empty);
            bases.Add("/backup/");
            bases.Add("/backup/A.bak");
            bases.Add("/backup/A.bak");
            bases.Add("/backup/a.bak");
            Assert.Equal(new[] { "/backup/A.bak", "/backup/a.bak" }, bases.List.Select(i => i.FullFileName));
            Assert.Equal(2, bases.CountBases);
        }

        [Fact]
        public void RestoreSkipMarksOnlyWaitingItems()
        {
            var bases = new RestoreBases();
            bases.Add("/backup/A.bak");
            bases.Add("/backup/B.bak");
            bases.Add("/backup/C.bak");
            bases.List[0].Status = EBaseRestore.Restore50;
            bases.List[1].Status = EBaseRestore.Wait;
            bases.List[2].Status = EBaseRestore.Wait;

            // Only the two Wait items turn to Skip while the running one stays; the return value
            // is the number marked, so a second call gives 0.
            Assert.Equal(2, bases.RestoreSkip());
            Assert.Equal(new[] { EBaseRestore.Restore50, EBaseRestore.Skip, EBaseRestore.Skip }, bases.List.Select(i => i.Status));
            Assert.Equal(2, bases.CountBasesRestoreSkip);
            Assert.Equal(0, bases.RestoreSkip());
        }
    }
}
