/*
 * Checks ConnectionContexts, which keeps one connection string per Data Source, and the shared
 * GlobalConnectionContext.
 */
using System;
using System.Collections.Generic;
using quaveriaSql;
using Xunit;

namespace Tests
{
    public class QuaveriaSqlTests
    {
        [Fact]
        public void ConnectionContextsKeepOneStringPerServerNewestCurrent()
        {
            // The blank entry is dropped and the second string for server a is ignored, so the
            // first one for a stays and a is the current server.
            var contexts = new ConnectionContexts(new List<string> { "Data Source=a;User ID=x", "", "Data Source=b", "Data Source=a;User ID=y" });
            Assert.Equal(new[] { "Data Source=a;User ID=x", "Data Source=b" }, contexts.ConnectionStrings);
            Assert.Equal("a", contexts.ConnectionServerName);

            Assert.True(contexts.AddConnectionString("Data Source=c"));
            Assert.Equal("Data Source=c", contexts.ConnectionString);

            // A known server gives false; its string is replaced and moved to the end of the list.
            Assert.False(contexts.AddConnectionString("Data Source=b;User ID=z"));
            Assert.Equal(new[] { "Data Source=c", "Data Source=a;User ID=x", "Data Source=b;User ID=z" }, contexts.ConnectionStrings);

            GlobalConnectionContext.Instance.ConnectionString = contexts.ConnectionString;
            Assert.Equal("Data Source=c", GlobalConnectionContext.Instance.ConnectionString);
        }

        [Fact]
        public void ConnectionContextsRefuseBlankOrUnparsableStrings()
        {
            // Blank text, text that is not a connection string and one without Data Source are all
            // refused by AddConnectionString; only the constructor throws on unparsable text.
            var contexts = new ConnectionContexts(string.Empty);
            Assert.Null(contexts.ConnectionString);
            Assert.False(contexts.AddConnectionString(" "));
            Assert.False(contexts.AddConnectionString("not a connection string"));
            Assert.False(contexts.AddConnectionString("User ID=x"));
            Assert.Empty(contexts.ConnectionStrings);
            Assert.ThrowsAny<ArgumentException>(() => new ConnectionContexts("not a connection string"));
        }
    }
}
