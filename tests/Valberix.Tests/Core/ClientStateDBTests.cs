/*
 * Checks that the client state database keeps a snapshot's cursor and needs in its folder across a
 * close and reopen, and that a snapshot with no sequence is refused with InvalidDataException and
 * leaves no cursor. Each test uses a fresh temporary folder, which is deleted recursively at the
 * end.
 */
using Valberix.Core;

namespace Valberix.Tests.Core;

public sealed class ClientStateDBTests
{
    [Fact]
    public void KeepsWhatIsWrittenAcrossAReopen()
    {
        var folder = Path.Combine(Path.GetTempPath(), "valberix-state-" + Guid.NewGuid().ToString("N"));
        try
        {
            var snapshot = """{"db":"d1","seq":5,"needs":[{"id":7,"title":"Go?"},{"id":8,"title":"Done","answer":"yes"}]}"""u8.ToArray();
            // The first instance is disposed before the second opens the same folder, so the
            // second can only see what reached the folder.
            using (var db = new ClientStateDB(folder)) db.ApplySnapshot(snapshot);

            using var again = new ClientStateDB(folder);
            Assert.Equal(new StateCursor("d1", 5), again.Cursor);
            // Only the need with no answer is open.
            Assert.Contains("\"id\":7", Assert.Single(again.OpenNeeds()));
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public void RefusesASnapshotWithoutASequence()
    {
        var folder = Path.Combine(Path.GetTempPath(), "valberix-state-" + Guid.NewGuid().ToString("N"));
        try
        {
            using var db = new ClientStateDB(folder);
            Assert.Throws<InvalidDataException>(() => db.ApplySnapshot("""{"db":"d1"}"""u8.ToArray()));
            Assert.Null(db.Cursor);
        }
        finally { Directory.Delete(folder, true); }
    }
}
