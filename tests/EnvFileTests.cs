/*
 * Checks Launcher's .env readers against small temporary files. The cases cover which line wins,
 * how case and spaces are treated, values that are invalid or out of range, and a file or folder
 * that is missing, where each reader falls back to its default.
 */
using System.IO;
using Xunit;

public class EnvFileTests
{
    private static string WriteEnv(string text)
    {
        string path = Path.GetTempFileName();
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public void ReadEnvValue_takes_the_first_matching_line_with_the_key_in_any_case()
    {
        // The commented line does not match, and neither does the indented line with a space
        // before =. The third line wins with its value trimmed, so the later 4000 line is never
        // reached.
        string path = WriteEnv("# REMOTE_SERVER_HOST=commented\n  remote_server_host = x\nremote_server_host= 127.0.0.1:3000 \nREMOTE_SERVER_HOST=127.0.0.1:4000\n");

        Assert.Equal("127.0.0.1:3000", Launcher.ReadEnvValue(path, "REMOTE_SERVER_HOST"));
        Assert.Equal(string.Empty, Launcher.ReadEnvValue(path, "APP_MODE"));
        Assert.Equal(string.Empty, Launcher.ReadEnvValue(path + ".missing", "REMOTE_SERVER_HOST"));
    }

    [Fact]
    public void ReadAppMode_normalizes_known_modes_and_falls_back_to_standalone()
    {
        Assert.Equal("CLIENT", Launcher.ReadAppMode(WriteEnv("APP_MODE= client\n")));
        Assert.Equal("SERVER", Launcher.ReadAppMode(WriteEnv("app_mode=Server\n")));
        Assert.Equal("STANDALONE", Launcher.ReadAppMode(WriteEnv("APP_MODE=kiosk\n")));
        // The first APP_MODE line decides even when it is empty, so the SERVER line after it is
        // ignored.
        Assert.Equal("STANDALONE", Launcher.ReadAppMode(WriteEnv("APP_MODE=\nAPP_MODE=SERVER\n")));
        Assert.Equal("STANDALONE", Launcher.ReadAppMode(Path.Combine(Path.GetTempPath(), "no-such-dir", ".env")));
    }

    [Fact]
    public void ReadPort_skips_invalid_values_and_defaults_to_2022()
    {
        // Traced in order: abc is not a number, 0 and 70000 are out of range, and 3001 is the
        // first valid value, so 4000 is never read.
        Assert.Equal(3001, Launcher.ReadPort(WriteEnv("PORT=abc\nport=0\nPORT=70000\nPort=3001\nPORT=4000\n")));
        // -5 is rejected and no other PORT line follows, so the default applies.
        Assert.Equal(2022, Launcher.ReadPort(WriteEnv("APP_MODE=SERVER\nPORT=-5\n")));
        Assert.Equal(2022, Launcher.ReadPort(Path.Combine(Path.GetTempPath(), "no-such-dir", ".env")));
    }
}
