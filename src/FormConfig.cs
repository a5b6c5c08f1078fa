/*
 * Edits the A3ERP user, password and REST port held in ICSSingleton.Instance.Parametros. The
 * constructor copies them into the text boxes. Aceptar checks the user box, writes all three
 * values back, hides the form and passes true to the callback registered through saveConfigAction.
 * Cancelar only hides the form, so edits stay in the boxes but never reach Parametros. The
 * callback must be registered before Aceptar is pressed, because save_action starts null.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace A3Bridge
{
    public partial class FormConfig : Form
    {
        private Action<Boolean> save_action = null;

        public FormConfig()
        {
            InitializeComponent();

            txtUserA3.Text = ICSSingleton.Instance.Parametros.UserA3ERP;
            txtPasswordA3.Text = ICSSingleton.Instance.Parametros.PasswordA3ERP;
            txtPuertoAPIREST.Text = ICSSingleton.Instance.Parametros.PuertoAPIREST;
        }

        private void lblUser_Click(object sender, EventArgs e)
        {

        }

        private void btnCancelar_Click(object sender, EventArgs e)
        {
            this.Hide();
        }

        private void btnAceptar_Click(object sender, EventArgs e)
        {
            try
            {
                // A failed check throws before anything is saved or hidden, and the catch below
                // shows its message.
                validateParameters();
                saveParameters();
                this.Hide();

                save_action.Invoke(true);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }

        }

        private void cmbTipoConexionICS_SelectedIndexChanged(object sender, EventArgs e)
        {
            refrescaPaneles();
        }

        private void validateParameters()
        {
            //Controles a validar
            var controlesValidar = new HashSet<Control>
            {
                txtUserA3
            };

            var isValid = true;
            // Only txtUserA3 is in the set, so an empty password or port passes; each checked box
            // turns light coral when empty and light green otherwise, and all of them are coloured
            // before the throw, so every missing box is marked.
            foreach (var ctrl in controlesValidar)
            {
                if (ctrl.Text == "")
                {
                    ctrl.BackColor = System.Drawing.Color.FromKnownColor(System.Drawing.KnownColor.LightCoral);
                    isValid = false;
                }
                else
                {
                    ctrl.BackColor = System.Drawing.Color.FromKnownColor(System.Drawing.KnownColor.LightGreen);
                }
            }



            if (!isValid)
            {
                throw new Exception("Debe rellenar todos los parámetros obligatorios");
            }
        }

        private void saveParameters()
        {
            ICSSingleton.Instance.Parametros.UserA3ERP = txtUserA3.Text;
            ICSSingleton.Instance.Parametros.PasswordA3ERP = txtPasswordA3.Text;
            ICSSingleton.Instance.Parametros.PuertoAPIREST = txtPuertoAPIREST.Text;
        }
        private void refrescaPaneles()
        {
            // Index 0 is the "Directa" item, which shows the URL panel; "IP Finder" shows the user
            // and password panel instead.
            if (cmbTipoConexionICS.SelectedIndex == 0)
            {
                panConexionDirecta.Show();
                panIpFinder.Hide();
            }
            else
            {
                panConexionDirecta.Hide();
                panIpFinder.Show();
            }
        }

        public void saveConfigAction(Action<Boolean> callback)
        {
            save_action = callback;
        }
    }
}
