using Xunit;
public class Sanity { [Fact] public void Runs() { Assert.True(true); } }
