/*
 * Checks EventCollection, which relays item property changes filtered by name, and MessageSize,
 * which sizes a message box from its text within fixed bounds.
 */
using System.Collections.Generic;
using caldeTix.Model;
using garmeVex.View.Jam;
using garmeVex.ViewModel;
using Xunit;

namespace Tests
{
    public class GarmeVexTests
    {
        [Fact]
        public void EventCollectionRelaysOnlyTheGivenNames()
        {
            // The lowercase "status" matches nothing; PathMdf is not listed, so its change is not
            // relayed.
            var list = new EventCollection<RestoreBase>(new[] { "status", "Status", "IsSelected" });
            var item = new RestoreBase("/backup/A.bak");
            var relayed = new List<string>();
            list.PropertyItemChanged += (sender, e) =>
            {
                Assert.Same(item, sender);
                relayed.Add(e.PropertyName);
            };

            list.Add(item);
            item.Status = EBaseRestore.Wait;
            item.PathMdf = "/data/";
            item.IsSelected = false;
            Assert.Equal(new[] { "Status", "IsSelected" }, relayed);

            // After Remove and after Clear the item's changes are no longer relayed, so the count
            // stays at 2.
            list.Remove(item);
            item.Status = EBaseRestore.Skip;
            list.Add(item);
            list.Clear();
            item.Status = EBaseRestore.Skip;
            Assert.Equal(2, relayed.Count);
        }

        [Fact]
        public void MessageSizeEstimatesFromTheTextAndClamps()
        {
            var hello = new MessageSize(0, 0, "Hello", 200, 49f, 90f);
            Assert.Equal((200, 120, "Center", "Center"), (hello.Width, hello.Height, hello.VerticalContentAlignment, hello.HorizontalContentAlignment));

            // Several lines plus a 200-character line widen the box to 600, grow the height to 188
            // and align the content top-left.
            var wrapped = new MessageSize(0, 0, "one\r\ntwo\n" + new string('x', 200) + "\n", 200, 49f, 90f);
            Assert.Equal((600, 188, "Top", "Left"), (wrapped.Width, wrapped.Height, wrapped.VerticalContentAlignment, wrapped.HorizontalContentAlignment));

            var broken = new MessageSize(0, 0, null, 200, 49f, 90f);
            Assert.Equal((600, 400), (broken.Width, broken.Height));

            // A given width of 700 is cut to 600 and a zero height falls back to 120; below, a
            // width of 10 is raised to the fourth argument, 300, and a height of 1000 is cut to
            // 400.
            var given = new MessageSize(700, 0, "ignored", 300, 49f, 90f);
            Assert.Equal((600, 120), (given.Width, given.Height));
            var small = new MessageSize(10, 1000, "ignored", 300, 49f, 90f);
            Assert.Equal((300, 400, "Center"), (small.Width, small.Height, small.HorizontalContentAlignment));
        }
    }
}
