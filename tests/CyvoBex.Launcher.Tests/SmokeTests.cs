public class SmokeTests
{
    [Fact]
    public void ChangeNotesSummary() => Assert.Equal("a", ChangeNotes.Summary("a\n- b"));
}
