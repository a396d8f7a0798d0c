/*
 * Lets installer tools install the Windows service that InitializeComponent configures.
 */
using System.ComponentModel;
using System.Configuration.Install;

namespace PelraLin
{
    [RunInstaller(true)]
    public partial class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            InitializeComponent();
        }
    }
}
