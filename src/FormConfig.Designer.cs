namespace A3Bridge
{
    partial class FormConfig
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
            this.lblUserA3 = new System.Windows.Forms.Label();
            this.lblPassword = new System.Windows.Forms.Label();
            this.txtUserA3 = new System.Windows.Forms.TextBox();
            this.txtPasswordA3 = new System.Windows.Forms.TextBox();
            this.btnAceptar = new System.Windows.Forms.Button();
            this.btnCancelar = new System.Windows.Forms.Button();
            this.lblConexionICS = new System.Windows.Forms.Label();
            this.cmbTipoConexionICS = new System.Windows.Forms.ComboBox();
            this.dataGridView1 = new System.Windows.Forms.DataGridView();
            this.txtPasswordICS = new System.Windows.Forms.TextBox();
            this.txtUserICS = new System.Windows.Forms.TextBox();
            this.lblPasswordICS = new System.Windows.Forms.Label();
            this.lblUserICS = new System.Windows.Forms.Label();
            this.panConexionDirecta = new System.Windows.Forms.Panel();
            this.txtURLICS = new System.Windows.Forms.TextBox();
            this.lblURLICS = new System.Windows.Forms.Label();
            this.panIpFinder = new System.Windows.Forms.Panel();
            this.txtPasswordIpFinder = new System.Windows.Forms.TextBox();
            this.lblPasswordIpFinder = new System.Windows.Forms.Label();
            this.txtUserIpFinder = new System.Windows.Forms.TextBox();
            this.lblUserIPFinder = new System.Windows.Forms.Label();
            this.txtPuertoAPIREST = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView1)).BeginInit();
            this.panConexionDirecta.SuspendLayout();
            this.panIpFinder.SuspendLayout();
            this.SuspendLayout();
            // 
            // lblUserA3
            // 
            this.lblUserA3.AutoSize = true;
            this.lblUserA3.Location = new System.Drawing.Point(13, 16);
            this.lblUserA3.Name = "lblUserA3";
            this.lblUserA3.Size = new System.Drawing.Size(83, 13);
            this.lblUserA3.TabIndex = 0;
            this.lblUserA3.Text = "Usuario a3ERP:";
            this.lblUserA3.Click += new System.EventHandler(this.lblUser_Click);
            // 
            // lblPassword
            // 
            this.lblPassword.AutoSize = true;
            this.lblPassword.Location = new System.Drawing.Point(13, 46);
            this.lblPassword.Name = "lblPassword";
            this.lblPassword.Size = new System.Drawing.Size(93, 13);
            this.lblPassword.TabIndex = 1;
            this.lblPassword.Text = "Password a3ERP:";
            // 
            // txtUserA3
            // 
            this.txtUserA3.Location = new System.Drawing.Point(120, 12);
            this.txtUserA3.Name = "txtUserA3";
            this.txtUserA3.Size = new System.Drawing.Size(121, 20);
            this.txtUserA3.TabIndex = 2;
            // 
            // txtPasswordA3
            // 
            this.txtPasswordA3.Location = new System.Drawing.Point(120, 39);
            this.txtPasswordA3.Name = "txtPasswordA3";
            this.txtPasswordA3.PasswordChar = '*';
            this.txtPasswordA3.Size = new System.Drawing.Size(121, 20);
            this.txtPasswordA3.TabIndex = 3;
            // 
            // btnAceptar
            // 
            this.btnAceptar.Location = new System.Drawing.Point(85, 118);
            this.btnAceptar.Name = "btnAceptar";
            this.btnAceptar.Size = new System.Drawing.Size(75, 23);
            this.btnAceptar.TabIndex = 4;
            this.btnAceptar.Text = "Aceptar";
            this.btnAceptar.UseVisualStyleBackColor = true;
            this.btnAceptar.Click += new System.EventHandler(this.btnAceptar_Click);
            // 
            // btnCancelar
            // 
            this.btnCancelar.Location = new System.Drawing.Point(166, 118);
            this.btnCancelar.Name = "btnCancelar";
            this.btnCancelar.Size = new System.Drawing.Size(75, 23);
            this.btnCancelar.TabIndex = 5;
            this.btnCancelar.Text = "Cancelar";
            this.btnCancelar.UseVisualStyleBackColor = true;
            this.btnCancelar.Click += new System.EventHandler(this.btnCancelar_Click);
            // 
            // lblConexionICS
            // 
            this.lblConexionICS.AutoSize = true;
            this.lblConexionICS.Location = new System.Drawing.Point(184, 248);
            this.lblConexionICS.Name = "lblConexionICS";
            this.lblConexionICS.Size = new System.Drawing.Size(95, 13);
            this.lblConexionICS.TabIndex = 6;
            this.lblConexionICS.Text = "Conexión con ICS:";
            // 
            // cmbTipoConexionICS
            // 
            this.cmbTipoConexionICS.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbTipoConexionICS.FormattingEnabled = true;
            this.cmbTipoConexionICS.Items.AddRange(new object[] {
            "Directa",
            "IP Finder"});
            this.cmbTipoConexionICS.Location = new System.Drawing.Point(291, 245);
            this.cmbTipoConexionICS.Name = "cmbTipoConexionICS";
            this.cmbTipoConexionICS.Size = new System.Drawing.Size(121, 21);
            this.cmbTipoConexionICS.TabIndex = 7;
            this.cmbTipoConexionICS.SelectedIndexChanged += new System.EventHandler(this.cmbTipoConexionICS_SelectedIndexChanged);
            // 
            // dataGridView1
            // 
            this.dataGridView1.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dataGridView1.Location = new System.Drawing.Point(183, 373);
            this.dataGridView1.Name = "dataGridView1";
            this.dataGridView1.Size = new System.Drawing.Size(474, 112);
            this.dataGridView1.TabIndex = 8;
            // 
            // txtPasswordICS
            // 
            this.txtPasswordICS.Location = new System.Drawing.Point(526, 205);
            this.txtPasswordICS.Name = "txtPasswordICS";
            this.txtPasswordICS.PasswordChar = '*';
            this.txtPasswordICS.Size = new System.Drawing.Size(121, 20);
            this.txtPasswordICS.TabIndex = 13;
            // 
            // txtUserICS
            // 
            this.txtUserICS.Location = new System.Drawing.Point(526, 175);
            this.txtUserICS.Name = "txtUserICS";
            this.txtUserICS.Size = new System.Drawing.Size(121, 20);
            this.txtUserICS.TabIndex = 12;
            // 
            // lblPasswordICS
            // 
            this.lblPasswordICS.AutoSize = true;
            this.lblPasswordICS.Location = new System.Drawing.Point(427, 208);
            this.lblPasswordICS.Name = "lblPasswordICS";
            this.lblPasswordICS.Size = new System.Drawing.Size(76, 13);
            this.lblPasswordICS.TabIndex = 11;
            this.lblPasswordICS.Text = "Password ICS:";
            // 
            // lblUserICS
            // 
            this.lblUserICS.AutoSize = true;
            this.lblUserICS.Location = new System.Drawing.Point(427, 178);
            this.lblUserICS.Name = "lblUserICS";
            this.lblUserICS.Size = new System.Drawing.Size(66, 13);
            this.lblUserICS.TabIndex = 10;
            this.lblUserICS.Text = "Usuario ICS:";
            // 
            // panConexionDirecta
            // 
            this.panConexionDirecta.Controls.Add(this.txtURLICS);
            this.panConexionDirecta.Controls.Add(this.lblURLICS);
            this.panConexionDirecta.Controls.Add(this.panIpFinder);
            this.panConexionDirecta.Location = new System.Drawing.Point(182, 272);
            this.panConexionDirecta.Name = "panConexionDirecta";
            this.panConexionDirecta.Size = new System.Drawing.Size(475, 79);
            this.panConexionDirecta.TabIndex = 9;
            // 
            // txtURLICS
            // 
            this.txtURLICS.Location = new System.Drawing.Point(109, 18);
            this.txtURLICS.Name = "txtURLICS";
            this.txtURLICS.Size = new System.Drawing.Size(353, 20);
            this.txtURLICS.TabIndex = 3;
            // 
            // lblURLICS
            // 
            this.lblURLICS.AutoSize = true;
            this.lblURLICS.Location = new System.Drawing.Point(3, 21);
            this.lblURLICS.Name = "lblURLICS";
            this.lblURLICS.Size = new System.Drawing.Size(100, 13);
            this.lblURLICS.TabIndex = 0;
            this.lblURLICS.Text = "Dirección URL ICS:";
            // 
            // panIpFinder
            // 
            this.panIpFinder.Controls.Add(this.txtPasswordIpFinder);
            this.panIpFinder.Controls.Add(this.lblPasswordIpFinder);
            this.panIpFinder.Controls.Add(this.txtUserIpFinder);
            this.panIpFinder.Controls.Add(this.lblUserIPFinder);
            this.panIpFinder.Location = new System.Drawing.Point(1, 0);
            this.panIpFinder.Name = "panIpFinder";
            this.panIpFinder.Size = new System.Drawing.Size(464, 79);
            this.panIpFinder.TabIndex = 14;
            // 
            // txtPasswordIpFinder
            // 
            this.txtPasswordIpFinder.Location = new System.Drawing.Point(108, 44);
            this.txtPasswordIpFinder.Name = "txtPasswordIpFinder";
            this.txtPasswordIpFinder.PasswordChar = '*';
            this.txtPasswordIpFinder.Size = new System.Drawing.Size(121, 20);
            this.txtPasswordIpFinder.TabIndex = 15;
            // 
            // lblPasswordIpFinder
            // 
            this.lblPasswordIpFinder.AutoSize = true;
            this.lblPasswordIpFinder.Location = new System.Drawing.Point(3, 47);
            this.lblPasswordIpFinder.Name = "lblPasswordIpFinder";
            this.lblPasswordIpFinder.Size = new System.Drawing.Size(101, 13);
            this.lblPasswordIpFinder.TabIndex = 14;
            this.lblPasswordIpFinder.Text = "Password IP Finder:";
            // 
            // txtUserIpFinder
            // 
            this.txtUserIpFinder.Location = new System.Drawing.Point(109, 18);
            this.txtUserIpFinder.Name = "txtUserIpFinder";
            this.txtUserIpFinder.Size = new System.Drawing.Size(121, 20);
            this.txtUserIpFinder.TabIndex = 3;
            // 
            // lblUserIPFinder
            // 
            this.lblUserIPFinder.AutoSize = true;
            this.lblUserIPFinder.Location = new System.Drawing.Point(3, 21);
            this.lblUserIPFinder.Name = "lblUserIPFinder";
            this.lblUserIPFinder.Size = new System.Drawing.Size(88, 13);
            this.lblUserIPFinder.TabIndex = 0;
            this.lblUserIPFinder.Text = "Usuario IPFinder:";
            // 
            // txtPuertoAPIREST
            // 
            this.txtPuertoAPIREST.Location = new System.Drawing.Point(120, 71);
            this.txtPuertoAPIREST.Name = "txtPuertoAPIREST";
            this.txtPuertoAPIREST.Size = new System.Drawing.Size(121, 20);
            this.txtPuertoAPIREST.TabIndex = 3;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(13, 75);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(93, 13);
            this.label1.TabIndex = 14;
            this.label1.Text = "Puerto API REST:";
            // 
            // FormConfig
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(261, 152);
            this.Controls.Add(this.txtPuertoAPIREST);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.txtPasswordICS);
            this.Controls.Add(this.txtUserICS);
            this.Controls.Add(this.dataGridView1);
            this.Controls.Add(this.lblPasswordICS);
            this.Controls.Add(this.lblUserICS);
            this.Controls.Add(this.cmbTipoConexionICS);
            this.Controls.Add(this.lblConexionICS);
            this.Controls.Add(this.btnCancelar);
            this.Controls.Add(this.btnAceptar);
            this.Controls.Add(this.txtPasswordA3);
            this.Controls.Add(this.txtUserA3);
            this.Controls.Add(this.lblPassword);
            this.Controls.Add(this.lblUserA3);
            this.Controls.Add(this.panConexionDirecta);
            this.Name = "FormConfig";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Configuración";
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView1)).EndInit();
            this.panConexionDirecta.ResumeLayout(false);
            this.panConexionDirecta.PerformLayout();
            this.panIpFinder.ResumeLayout(false);
            this.panIpFinder.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        private System.Windows.Forms.Label lblUserA3;
        private System.Windows.Forms.Label lblPassword;
        private System.Windows.Forms.TextBox txtUserA3;
        private System.Windows.Forms.TextBox txtPasswordA3;
        private System.Windows.Forms.Button btnAceptar;
        private System.Windows.Forms.Button btnCancelar;
        private System.Windows.Forms.Label lblConexionICS;
        private System.Windows.Forms.ComboBox cmbTipoConexionICS;
        private System.Windows.Forms.DataGridView dataGridView1;
        private System.Windows.Forms.TextBox txtPasswordICS;
        private System.Windows.Forms.TextBox txtUserICS;
        private System.Windows.Forms.Label lblPasswordICS;
        private System.Windows.Forms.Label lblUserICS;
        private System.Windows.Forms.Panel panConexionDirecta;
        private System.Windows.Forms.TextBox txtURLICS;
        private System.Windows.Forms.Label lblURLICS;
        private System.Windows.Forms.Panel panIpFinder;
        private System.Windows.Forms.TextBox txtPasswordIpFinder;
        private System.Windows.Forms.Label lblPasswordIpFinder;
        private System.Windows.Forms.TextBox txtUserIpFinder;
        private System.Windows.Forms.Label lblUserIPFinder;
        private System.Windows.Forms.TextBox txtPuertoAPIREST;
        private System.Windows.Forms.Label label1;
    }
}
