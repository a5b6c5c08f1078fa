namespace A3Bridge
{
    partial class FormMain
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.menuPrincipal = new System.Windows.Forms.MenuStrip();
            this.menuConfiguracion = new System.Windows.Forms.ToolStripMenuItem();
            this.menuSalir = new System.Windows.Forms.ToolStripMenuItem();
            this.notifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
            this.menuIcono = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.menuIconoConfiguracion = new System.Windows.Forms.ToolStripMenuItem();
            this.menuIconoSalir = new System.Windows.Forms.ToolStripMenuItem();
            this.splitLog = new System.Windows.Forms.SplitContainer();
            this.txtLog = new System.Windows.Forms.TextBox();
            this.lblLog = new System.Windows.Forms.Label();
            this.txtLogError = new System.Windows.Forms.TextBox();
            this.lblLogError = new System.Windows.Forms.Label();
            this.menuPrincipal.SuspendLayout();
            this.menuIcono.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitLog)).BeginInit();
            this.splitLog.Panel1.SuspendLayout();
            this.splitLog.Panel2.SuspendLayout();
            this.splitLog.SuspendLayout();
            this.SuspendLayout();
            // 
            // menuPrincipal
            // 
            this.menuPrincipal.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.menuConfiguracion,
            this.menuSalir});
            this.menuPrincipal.Location = new System.Drawing.Point(0, 0);
            this.menuPrincipal.Name = "menuPrincipal";
            this.menuPrincipal.Size = new System.Drawing.Size(684, 24);
            this.menuPrincipal.TabIndex = 0;
            // 
            // menuConfiguracion
            // 
            this.menuConfiguracion.Name = "menuConfiguracion";
            this.menuConfiguracion.Size = new System.Drawing.Size(95, 20);
            this.menuConfiguracion.Text = "Configuración";
            this.menuConfiguracion.Click += new System.EventHandler(this.Configuracion_Click);
            // 
            // menuSalir
            // 
            this.menuSalir.Name = "menuSalir";
            this.menuSalir.Size = new System.Drawing.Size(41, 20);
            this.menuSalir.Text = "Salir";
            this.menuSalir.Click += new System.EventHandler(this.Salir_Click);
            // 
            // notifyIcon
            // 
            this.notifyIcon.ContextMenuStrip = this.menuIcono;
            this.notifyIcon.Icon = System.Drawing.SystemIcons.Application;
            this.notifyIcon.Text = "A3Bridge";
            this.notifyIcon.DoubleClick += new System.EventHandler(this.MostrarVentana);
            // 
            // menuIcono
            // 
            this.menuIcono.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.menuIconoConfiguracion,
            this.menuIconoSalir});
            this.menuIcono.Name = "menuIcono";
            this.menuIcono.Size = new System.Drawing.Size(151, 48);
            // 
            // menuIconoConfiguracion
            // 
            this.menuIconoConfiguracion.Name = "menuIconoConfiguracion";
            this.menuIconoConfiguracion.Size = new System.Drawing.Size(150, 22);
            this.menuIconoConfiguracion.Text = "Configuración";
            this.menuIconoConfiguracion.Click += new System.EventHandler(this.Configuracion_Click);
            // 
            // menuIconoSalir
            // 
            this.menuIconoSalir.Name = "menuIconoSalir";
            this.menuIconoSalir.Size = new System.Drawing.Size(150, 22);
            this.menuIconoSalir.Text = "Salir";
            this.menuIconoSalir.Click += new System.EventHandler(this.Salir_Click);
            // 
            // splitLog
            // 
            this.splitLog.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitLog.Location = new System.Drawing.Point(0, 24);
            this.splitLog.Name = "splitLog";
            this.splitLog.Orientation = System.Windows.Forms.Orientation.Horizontal;
            // 
            // splitLog.Panel1
            // 
            this.splitLog.Panel1.Controls.Add(this.txtLog);
            this.splitLog.Panel1.Controls.Add(this.lblLog);
            // 
            // splitLog.Panel2
            // 
            this.splitLog.Panel2.Controls.Add(this.txtLogError);
            this.splitLog.Panel2.Controls.Add(this.lblLogError);
            this.splitLog.Size = new System.Drawing.Size(684, 387);
            this.splitLog.SplitterDistance = 250;
            this.splitLog.TabIndex = 1;
            // 
            // txtLog
            // 
            this.txtLog.BackColor = System.Drawing.SystemColors.Window;
            this.txtLog.Dock = System.Windows.Forms.DockStyle.Fill;
            this.txtLog.Location = new System.Drawing.Point(0, 20);
            this.txtLog.Multiline = true;
            this.txtLog.Name = "txtLog";
            this.txtLog.ReadOnly = true;
            this.txtLog.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.txtLog.Size = new System.Drawing.Size(684, 230);
            this.txtLog.TabIndex = 1;
            this.txtLog.WordWrap = false;
            // 
            // lblLog
            // 
            this.lblLog.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblLog.Location = new System.Drawing.Point(0, 0);
            this.lblLog.Name = "lblLog";
            this.lblLog.Padding = new System.Windows.Forms.Padding(3, 3, 0, 0);
            this.lblLog.Size = new System.Drawing.Size(684, 20);
            this.lblLog.TabIndex = 0;
            this.lblLog.Text = "Log:";
            // 
            // txtLogError
            // 
            this.txtLogError.BackColor = System.Drawing.SystemColors.Window;
            this.txtLogError.Dock = System.Windows.Forms.DockStyle.Fill;
            this.txtLogError.ForeColor = System.Drawing.Color.DarkRed;
            this.txtLogError.Location = new System.Drawing.Point(0, 20);
            this.txtLogError.Multiline = true;
            this.txtLogError.Name = "txtLogError";
            this.txtLogError.ReadOnly = true;
            this.txtLogError.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.txtLogError.Size = new System.Drawing.Size(684, 113);
            this.txtLogError.TabIndex = 1;
            this.txtLogError.WordWrap = false;
            // 
            // lblLogError
            // 
            this.lblLogError.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblLogError.Location = new System.Drawing.Point(0, 0);
            this.lblLogError.Name = "lblLogError";
            this.lblLogError.Padding = new System.Windows.Forms.Padding(3, 3, 0, 0);
            this.lblLogError.Size = new System.Drawing.Size(684, 20);
            this.lblLogError.TabIndex = 0;
            this.lblLogError.Text = "Errores:";
            // 
            // FormMain
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(684, 411);
            this.Controls.Add(this.splitLog);
            this.Controls.Add(this.menuPrincipal);
            this.Icon = System.Drawing.SystemIcons.Application;
            this.MainMenuStrip = this.menuPrincipal;
            this.Name = "FormMain";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "A3Bridge";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.FormMain_FormClosing);
            this.menuPrincipal.ResumeLayout(false);
            this.menuPrincipal.PerformLayout();
            this.menuIcono.ResumeLayout(false);
            this.splitLog.Panel1.ResumeLayout(false);
            this.splitLog.Panel1.PerformLayout();
            this.splitLog.Panel2.ResumeLayout(false);
            this.splitLog.Panel2.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitLog)).EndInit();
            this.splitLog.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        private System.Windows.Forms.MenuStrip menuPrincipal;
        private System.Windows.Forms.ToolStripMenuItem menuConfiguracion;
        private System.Windows.Forms.ToolStripMenuItem menuSalir;
        private System.Windows.Forms.NotifyIcon notifyIcon;
        private System.Windows.Forms.ContextMenuStrip menuIcono;
        private System.Windows.Forms.ToolStripMenuItem menuIconoConfiguracion;
        private System.Windows.Forms.ToolStripMenuItem menuIconoSalir;
        private System.Windows.Forms.SplitContainer splitLog;
        private System.Windows.Forms.TextBox txtLog;
        private System.Windows.Forms.Label lblLog;
        private System.Windows.Forms.TextBox txtLogError;
        private System.Windows.Forms.Label lblLogError;
    }
}
