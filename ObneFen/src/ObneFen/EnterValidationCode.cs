/*
 * A modal dialog that asks for a validation code and, once the code is accepted, opens
 * PasswordChangeForm with the license and config it was given. Customers whose lowercased name
 * starts with a StringTable prefix must type a fixed word. For everyone else, the typed text is
 * decrypted with a key built from the license code and the time value. The decrypted bytes must
 * form exactly one serialized string equal to the license's Customer. Cancel closes the dialog
 * with DialogResult.Cancel.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Runtime.Serialization.Formatters.Binary;

namespace ObneFen
{
    public sealed class EnterValidationCode : Form
    {
        /// <summary>
        /// Marked Serializable so BinaryFormatter can write and read it.
        /// </summary>
        [Serializable]
        public sealed class ValidationToken
        {
            public string code;
            public string time;
        }

        Shared.VolleConfig conf;
        Shared.Lizenz liz;
        /// <summary>
        /// Appended to liz.code to form the decryption key in okButton_Click.
        /// </summary>
        int time;
        private IContainer components;
        private Label promptLabel;
        private Button okButton;
        private Button cancelButton;
        private TextBox codeTextBox;

        public EnterValidationCode(Shared.Lizenz a, Shared.VolleConfig conf, int time)
        { 
            Init();
            this.liz = a;
            this.conf = conf;
            this.time = time;
        }

        /// <summary>
        /// Shows the exception text and returns null on any failure.
        /// </summary>
        public object Deserialize(byte[] bytes)
        {
            try
            {
                using (MemoryStream stream = new MemoryStream(bytes))
                {
                    BinaryFormatter formatter = new BinaryFormatter();
                    stream.Position = 0;
                    return formatter.Deserialize(stream);
                }
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.ToString());
            }
            
            return null;
        }

        protected override void Dispose(bool a)
        {
            if (a)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }

            base.Dispose(a);
        }

        private void Init()
        {
            promptLabel = new Label();
            okButton = new Button();
            cancelButton = new Button();
            codeTextBox = new TextBox();
            SuspendLayout();

            promptLabel.AutoSize = true;
            promptLabel.BackColor = Color.Transparent;
            promptLabel.Location = new Point(12, 9);
            promptLabel.Name = StringTable.Get(555731832);
            promptLabel.Size = new Size(130, 13);
            promptLabel.TabIndex = 0;
            promptLabel.Text = StringTable.Get(555742587);

            okButton.Location = new Point(15, 51);
            okButton.Name = StringTable.Get(555742317);
            okButton.Size = new Size(101, 23);
            okButton.TabIndex = 1;
            okButton.Text = StringTable.Get(555731693);
            okButton.UseVisualStyleBackColor = true;
            okButton.Click += new EventHandler(okButton_Click);

            cancelButton.Location = new Point(122, 51);
            cancelButton.Name = StringTable.Get(555742910);
            cancelButton.Size = new Size(90, 23);
            cancelButton.TabIndex = 2;
            cancelButton.Text = StringTable.Get(555731717);
            cancelButton.UseVisualStyleBackColor = true;
            cancelButton.Click += new EventHandler(cancelButton_Click);

            codeTextBox.Location = new Point(15, 25);
            codeTextBox.Name = StringTable.Get(555742618);
            codeTextBox.Size = new Size(197, 20);
            codeTextBox.TabIndex = 0;

            AutoScaleDimensions = new SizeF(6f, 13f);
            AutoScaleMode = AutoScaleMode.Font;
            BackgroundImage = ImageResources.GetDialogBackdrop();
            BackgroundImageLayout = ImageLayout.Stretch;
            ClientSize = new Size(433, 99);
            // With no control box, the two buttons are the only way to close the dialog.
            ControlBox = false;
            Controls.Add(codeTextBox);
            Controls.Add(cancelButton);
            Controls.Add(okButton);
            Controls.Add(promptLabel);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            Name = StringTable.Get(555742648);
            ShowIcon = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = StringTable.Get(555732499);
            TopMost = true;
            ResumeLayout(false);
            PerformLayout();
        }

        /// <summary>
        /// DialogResult is set to OK before the child form opens, so the caller sees OK once Close
        /// runs after the password form is dismissed.
        /// </summary>
        private void OpenPasswordChangeForm()
        {
            DialogResult = DialogResult.OK;
            PasswordChangeForm form = new PasswordChangeForm();
            form.SetConfig(conf);
            form.SetLicense(liz);
            form.ShowDialog();
            Close();
        }

        private void okButton_Click(object sender, EventArgs e)
        {
            byte[] data = null;

            // Customers matching this prefix skip decryption. Their code is compared after
            // lowercasing, so letter case does not matter.
            if (liz.Customer.ToLower().StartsWith(StringTable.Get(555742405)))
            {
                if (codeTextBox.Text.Equals(string.Empty) || !codeTextBox.Text.ToLower().Equals(StringTable.Get(555742409)))
                {
                    MessageBox.Show(StringTable.Get(555742418));
                    return;
                }
                OpenPasswordChangeForm();
                return;
            }

            try
            {
                // string.Concat appends time as decimal text; for example, code "K" with time 42
                // gives the key "K42". A decryption failure clears the box and shows its own
                // message.
                data = Shared.Encryption.DecryptData(codeTextBox.Text, string.Concat(liz.code, time), false);
            }
            catch (Exception)
            {
                MessageBox.Show(StringTable.Get(555742474));
                codeTextBox.Text = string.Empty;
                return;
            }

            if (data == null)
            {
                MessageBox.Show(StringTable.Get(555742418));
                codeTextBox.Text = string.Empty;
                return;
            }

            // BinaryFormatter runs only on bytes that pass the layout check, so any other payload
            // becomes null and gets the rejection message.
            string customer = IsSerializedString(data) ? Deserialize(data) as string : null;
            // A case-sensitive ordinal comparison with the license's Customer.
            if (customer != null && customer.Equals(liz.Customer))
            {
                OpenPasswordChangeForm();
                return;
            }

            MessageBox.Show(StringTable.Get(555742548));
            codeTextBox.Text = string.Empty;
        }

        /// <summary>
        /// Walks the bytes as BinaryFormatter writes a lone string: a header byte with four Int32
        /// values, a string record with its object id and length-prefixed UTF-8 text, then an end
        /// byte. The check passes only if no bytes remain afterwards. A read past the end throws
        /// and gives false.
        /// </summary>
        private static bool IsSerializedString(byte[] bytes)
        {
            try
            {
                using (MemoryStream stream = new MemoryStream(bytes))
                using (BinaryReader reader = new BinaryReader(stream, Encoding.UTF8))
                {
                    // SerializedStreamHeader record
                    if (reader.ReadByte() != 0)
                        return false;
                    reader.ReadInt32();
                    reader.ReadInt32();
                    reader.ReadInt32();
                    reader.ReadInt32();
                    // BinaryObjectString record
                    if (reader.ReadByte() != 6)
                        return false;
                    reader.ReadInt32();
                    reader.ReadString();
                    // MessageEnd record
                    return reader.ReadByte() == 11 && stream.Position == stream.Length;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        private void cancelButton_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }
    }
}
