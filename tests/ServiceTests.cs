/*
 * Checks parts of the service that need neither server: the installer's names against the exe
 * config's appSettings, how ChecKNull quotes text, and FunctionClass's conversions.
 */
using System.Configuration;
using System.ServiceProcess;
using ValroVia;
using Xunit;

public class ServiceTests
{
    [Fact]
    public void ProjectInstaller_TakesTheNamesFromTheExeConfig()
    {
        // IsType fails unless the first installer is exactly a ServiceInstaller.
        ServiceInstaller installer = Assert.IsType<ServiceInstaller>(new ProjectInstaller().Installers[0]);
        Assert.Equal(ConfigurationManager.AppSettings["ServiceName"], installer.ServiceName);
        Assert.Equal(ConfigurationManager.AppSettings["ServiceDisplayName"], installer.DisplayName);
        Assert.Equal(ConfigurationManager.AppSettings["ServiceDesc"], installer.Description);
    }

    [Fact]
    public void ChecKNull_QuotesAndDropsSingleQuotes_OrGivesNull()
    {
        Service1 service = new Service1();
        // The single quote is removed, not doubled.
        Assert.Equal("'OBrien'", service.ChecKNull("O'Brien"));
        Assert.Equal("NULL", service.ChecKNull(null));
    }

    [Fact]
    public void FunctionClass_ConvertsTimerTickMinAndTheApiStatus()
    {
        FunctionClass functions = new FunctionClass();
        Assert.Equal(5, functions.StringToInt("5"));
        Assert.Equal(0, functions.StringToInt("five"));
        Assert.True(functions.StringToBoolean("1") && functions.StringToBoolean("True"));
        // A null input gives false without throwing, because neither == nor string.Equals throws
        // on null.
        Assert.False(functions.StringToBoolean("0") || functions.StringToBoolean("false") || functions.StringToBoolean(null));
    }
}
