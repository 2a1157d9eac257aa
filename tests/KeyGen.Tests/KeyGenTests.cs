using System;
using System.IO;
using Xunit;

// One class only: Main sets Environment.ExitCode and static fields, so these tests must not run in parallel.
public class KeyGenTests : IDisposable
{
  private readonly string dir = Directory.CreateTempSubdirectory("keygen").FullName;

  private string PathOf(string name)
  {
    return Path.Combine(dir, name);
  }

  private int Run(params string[] args)
  {
    MainClass.Main(args);
    return Environment.ExitCode;
  }

  private int RunWithInput(string input)
  {
    File.WriteAllText(PathOf("input.txt"), input);
    return Run(PathOf("input.txt"), PathOf("output1.txt"), PathOf("output2.bin"));
  }

  public void Dispose()
  {
    Environment.ExitCode = 0;
    Directory.Delete(dir, true);
  }

  [Fact]
  public void GeneratesMd5KeyOfRegName()
  {
    int code = RunWithInput("ENCODING=UTF8\nREG_NAME=\n  REG_NAME=Jürgen Müller  \nno equals sign\n");

    Assert.Equal(1, code);
    Assert.Equal("application/octet-stream:key.bin", File.ReadAllText(PathOf("output1.txt")));
    // md5sum of "S.E.C.R.E.TJürgen Müller" in UTF-8
    Assert.Equal("F014E850C01E2B99D032AB105169C010", Convert.ToHexString(File.ReadAllBytes(PathOf("output2.bin"))));
  }

  [Theory]
  [InlineData("ENCODING=LATIN1\nREG_NAME=Jürgen Müller\n", "bad input encoding, expected UTF-8")]
  [InlineData("ENCODING=UTF8\nREG_NAME=Jürgen\n", "REG_NAME must have at least 8 characters")]
  public void BadInputGives14AndMessage(string input, string message)
  {
    Assert.Equal(14, RunWithInput(input));
    Assert.Equal(message, File.ReadAllText(PathOf("output1.txt")));
  }

  [Fact]
  public void WrongNumberOfArgumentsGives13()
  {
    Assert.Equal(13, Run(PathOf("input.txt"), PathOf("output1.txt")));
  }

  [Fact]
  public void MissingInputFileGives10AndMessage()
  {
    Assert.Equal(10, Run(PathOf("missing.txt"), PathOf("output1.txt"), PathOf("output2.bin")));
    Assert.Contains("missing.txt", File.ReadAllText(PathOf("output1.txt")));
  }
}
