using System.Text.Json;
using System.Windows;
using Microsoft.Win32;
using Microsoft.Data.SqlClient;

namespace RecoveryWizard;

public partial class App : Application
{
}
