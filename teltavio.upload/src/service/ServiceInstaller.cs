using System.Configuration.Install;
using System.ServiceProcess;
using System.ComponentModel;

namespace teltavio.upload.service
{
    /// <summary>
    /// Picked up by installutil, or by ManagedInstallerClass, through the RunInstaller attribute.
    /// </summary>
    [RunInstaller(true)]
    public class ServiceInstaller : System.Configuration.Install.Installer
    {
        readonly private System.ServiceProcess.ServiceInstaller serviceInstaller1;
        readonly private ServiceProcessInstaller serviceProcessInstaller1;
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        public ServiceInstaller()
        {
            InitializeComponent();
            this.serviceProcessInstaller1 = new ServiceProcessInstaller();
            this.serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();
            // 
            // serviceProcessInstaller1
            // 
            this.serviceProcessInstaller1.Account = ServiceAccount.LocalService;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;
            // 
            // serviceInstaller1
            // 
            this.serviceInstaller1.DisplayName = "BRADETECUpload";
            // Must match the ServiceName set in BRADETECUpload, otherwise the service control
            // manager cannot start the right service.
            this.serviceInstaller1.ServiceName = "BRADETECUpload";
            // Starts automatically when Windows boots.
            this.serviceInstaller1.StartType = ServiceStartMode.Automatic;
            // 
            // ServiceInstall
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.serviceProcessInstaller1,
            this.serviceInstaller1});
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code
        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
        }
        #endregion
    }
}
