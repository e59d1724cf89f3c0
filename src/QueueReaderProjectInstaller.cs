using System.ComponentModel;
using System.ServiceProcess;

namespace AlneDex.WindowsServices.QueueReader
{
    /// <summary>
    /// Project installer
    /// </summary>
    [RunInstaller(true)]
    public class QueueReaderProjectInstaller : System.Configuration.Install.Installer
    {
        /// <summary>
        /// Private designer variable for components. 
        /// </summary>
        private IContainer components;
        /// <summary>
        /// The queue reader process installer 
        /// </summary>
        private ServiceProcessInstaller QueueReaderProcessInstaller;
        /// <summary>
        /// The queue reader installer 
        /// </summary>
        private ServiceInstaller QueueReaderInstaller;

        /// <summary>
        /// Initializes a new instance of the <see cref="QueueReaderProjectInstaller"/> class.
        /// </summary>
        public QueueReaderProjectInstaller()
        {
            // All installer configuration happens here, so the installer tool sees both child
            // installers once the class is constructed.
            InitializeComponent();
        }

        /// <summary>
        /// Clean up any resources being used
        /// </summary>
        /// <param name="disposing">Disposing value</param>
        protected override void Dispose(bool disposing)
        {
            // Only a managed dispose releases the container, and it stays null unless components
            // are added, hence the check.
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            // The base call disposes the installers registered in Installers.
            base.Dispose(disposing);
        }

        /// <summary>
        /// Initializes the component.
        /// </summary>
        private void InitializeComponent()
        {
            QueueReaderProcessInstaller = new ServiceProcessInstaller();
            QueueReaderInstaller = new ServiceInstaller();
            // 
            // QueueReaderProcessInstaller
            // 
            QueueReaderProcessInstaller.Account = ServiceAccount.LocalSystem;
            QueueReaderProcessInstaller.Password = null;
            QueueReaderProcessInstaller.Username = null;
            // 
            // QueueReaderInstaller
            // 
            QueueReaderInstaller.ServiceName = "QueueReaderService";
            QueueReaderInstaller.StartType = ServiceStartMode.Automatic;
            // 
            // QueueReaderProjectInstaller
            // 
            Installers.AddRange(new System.Configuration.Install.Installer[] { QueueReaderProcessInstaller, QueueReaderInstaller });
        }
    }
}
