/*
 * Runs three records through the __filter.xml definition and the script assembly, checking the
 * batch Title after each record and the change in __filter.j.
 */
using System;
using System.IO;

using dp2Batch;
using Xunit;

public class FilterTests
{
    const string Leader = "00000nam0 2200000   450 ";

    [Fact]
    public void TitleIsLastTitleFieldOfEachRecordAndJCountsRecords()
    {
        MyFilterDocument doc = new MyFilterDocument();
        doc.Batch = new MyBatch();
        doc.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "__filter.xml"));
        doc.Assembly = typeof(__filter).Assembly;
        // j is read first, so the final check depends only on its change across these three calls.
        int nBefore = __filter.j;

        doc.DoRecord(Leader + "001r1\u001e2001 \u001faFirst\u001e");
        Assert.Equal("1 \u001faFirst", doc.Batch.Title);

        doc.DoRecord(Leader + "001r2\u001e2001 \u001faSecond A\u001e2001 \u001faSecond B\u001e2101 \u001faPlace\u001e");
        // With two 200 fields, the expected Title is the second one's content.
        Assert.Equal("1 \u001faSecond B", doc.Batch.Title);

        // A record with no 200 field is expected to leave the Title unchanged.
        doc.DoRecord(Leader + "001r3\u001e2101 \u001faPlace\u001e");
        Assert.Equal("1 \u001faSecond B", doc.Batch.Title);

        Assert.Equal(nBefore + 3, __filter.j);
    }
}
