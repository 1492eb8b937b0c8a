using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace Simpler.Host.Tests
{
  // Each test runs ss.exe as a user would, in an application folder of its own.
  public class ConsoleHostTests
  {
    private static string __Ss = typeof(ConsoleHostTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "ss").Value;

    private string _root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

    public ConsoleHostTests()
    {
      Directory.CreateDirectory(In("out"));
      Directory.CreateDirectory(In("data"));
    }

    private string Run(params string[] args)
    {
      ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + __Ss + "\"" + string.Concat(args.Select(a => " \"" + a + "\"")))
      {
        WorkingDirectory = _root,
        UseShellExecute = false,
        RedirectStandardOutput = true
      };
      start.EnvironmentVariables["MONO_IOMAP"] = "all";
      using(Process process = Process.Start(start))
      {
        return process.StandardOutput.ReadToEnd();
      }
    }

    private string In(string name)
    {
      return Path.Combine(_root, name);
    }

    [Fact]
    public void UsageFollowsTheLicense()
    {
      foreach(string[] args in new[] { new[] { "/?" }, new string[0], new[] { "a", "b", "c", "d" } })
        Assert.Matches("^Simpler Systems Console Host .*\nCopyright .*\n\nUsage: ss.exe url responsePath cookies\n", Run(args));
    }

    [Fact]
    public void XmlIsSavedIndented()
    {
      File.WriteAllText(In("data/report.xml"), "<a><b>t</b></a>");
      Assert.Matches("Requesting '/data/report.xml'.\n(.|\n)*Request succeeded.\n\nCreating response files in out\\\\.\nCreated .*report.xml \\(", Run("/data/report.xml", "out"));
      Assert.EndsWith("<a>\n  <b>t</b>\n</a>", File.ReadAllText(In("out/report.xml")));
    }

    [Fact]
    public void OtherFilesAreSavedByteForByteOrNotAtAll()
    {
      byte[] image = { 137, 80, 78, 71, 0, 255, 10, 13 };
      File.WriteAllBytes(In("logo.png"), image);
      Run("logo.png", "out");
      Assert.Equal(image, File.ReadAllBytes(In("out/logo.png")));
      Assert.Contains("Response path not specified. No response files created.", Run("logo.png", "nul"));
      Assert.Single(Directory.GetFiles(In("out")));
    }

    [Fact]
    public void AMissingFileIsNotFound()
    {
      Assert.Contains("Request failed. Status code = 404.", Run("/none.xml"));
    }
  }
}
