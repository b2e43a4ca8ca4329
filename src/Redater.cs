/*
 * A Windows Forms tool that overwrites the timestamp stored in the sunxi_version.fex entry of an
 * IMAGEWTY firmware container. Choisir lets the user pick an image, shows its current date, and
 * enables the Redater button only when that date can be read. Agir opens the same file for
 * read-write, finds the entry again through Trouver, writes 40 bytes of fresh timestamps over it,
 * then reads back the first 19 bytes to confirm the change. Dire is the single status output that
 * both paths use.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

// Redater une image de firmware : poser une date fraiche dans
// sunxi_version.fex, ce qui rend l'image differente de celle que le
// projecteur a deja en memoire (u-boot ne grave jamais, sans rien
// afficher, une image identique a celle qu'il connait).
class Redater : Form {
    /// <summary>
    /// Used only as the starting folder of the file dialog; its 90_rom_finale subfolder is
    /// preferred when it exists.
    /// </summary>
    const string PROJET = @"E:\@@TELECHARGEMENTS\HY350Max_firmware_work";
    const string ELEMENT = "sunxi_version.fex";

    TextBox chemin;
    Button parcourir, agir;
    Label etat;

    Redater() {
        Text = "Redater une ROM HY350 Max";
        Size = new Size(760, 360);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        BackColor = Color.White;
        Font = new Font("Segoe UI", 11);

        Label titre = new Label();
        titre.Text = "Redater une image pour pouvoir la regraver";
        titre.Font = new Font("Segoe UI", 15, FontStyle.Bold);
        titre.ForeColor = Color.FromArgb(27, 91, 253);
        titre.Location = new Point(28, 24);
        titre.Size = new Size(700, 34);
        titre.AutoSize = false;

        Label note = new Label();
        note.Text = "u-boot refuse de graver une image dont la date est deja " +
            "celle en flash, et il le fait sans rien afficher : le projecteur demarre " +
            "normalement, sans avoir rien mis a jour.\r\n\r\n" +
            "Cet outil pose une date fraiche. Il n'est utile que pour graver " +
            "DEUX FOIS DE SUITE la meme image ; pour passer d'une image a une " +
            "autre, leurs dates different deja. L'ecriture porte sur 40 octets : " +
            "elle est immediate, meme sur une cle USB.";
        note.Location = new Point(28, 64);
        note.Size = new Size(690, 104);
        note.AutoSize = false;
        note.ForeColor = Color.FromArgb(70, 70, 70);

        Label lab = new Label();
        lab.Text = "Image a redater";
        lab.Font = new Font("Segoe UI", 11, FontStyle.Bold);
        lab.Location = new Point(28, 176);
        lab.Size = new Size(300, 26);
        lab.AutoSize = false;

        chemin = new TextBox();
        chemin.Location = new Point(28, 204);
        chemin.Size = new Size(560, 32);
        chemin.Font = new Font("Segoe UI", 11);
        chemin.ReadOnly = true;
        chemin.BackColor = Color.FromArgb(247, 247, 247);

        parcourir = new Button();
        parcourir.Text = "Parcourir...";
        parcourir.Location = new Point(600, 202);
        parcourir.Size = new Size(120, 34);
        parcourir.Font = new Font("Segoe UI", 11);
        parcourir.FlatStyle = FlatStyle.System;
        parcourir.Click += delegate { Choisir(); };

        agir = new Button();
        agir.Text = "Redater";
        agir.Location = new Point(28, 256);
        agir.Size = new Size(180, 42);
        agir.Font = new Font("Segoe UI", 12, FontStyle.Bold);
        agir.FlatStyle = FlatStyle.System;
        agir.Enabled = false;
        agir.Click += delegate { Agir(); };

        etat = new Label();
        etat.Location = new Point(226, 260);
        etat.Size = new Size(496, 60);
        etat.AutoSize = false;
        etat.ForeColor = Color.FromArgb(70, 70, 70);

        Controls.AddRange(new Control[] {
            titre, note, lab, chemin, parcourir, agir, etat });
    }

    void Choisir() {
        using (OpenFileDialog d = new OpenFileDialog()) {
            d.Title = "Choisissez l'image a redater";
            d.Filter = "Image de firmware (update.img)|*.img|Tous les fichiers (*.*)|*.*";
            string sortie = Path.Combine(PROJET, "90_rom_finale");
            d.InitialDirectory = Directory.Exists(sortie) ? sortie : PROJET;
            if (d.ShowDialog() != DialogResult.OK) return;
            chemin.Text = d.FileName;
            // The button is enabled before the date is read so that the catch below can disable it
            // again when the image does not parse.
            agir.Enabled = true;
            try {
                Dire("Date actuelle : " + LireDate(d.FileName), false);
            } catch (Exception e) {
                Dire(e.Message, true);
                agir.Enabled = false;
            }
        }
    }

    // Offset du contenu de sunxi_version.fex dans le conteneur.
    static long Trouver(FileStream f) {
        // The container starts with a 1024-byte header whose first 8 bytes must read IMAGEWTY.
        byte[] tete = new byte[1024];
        if (f.Read(tete, 0, 1024) != 1024) throw new Exception("fichier trop court");
        if (Encoding.ASCII.GetString(tete, 0, 8) != "IMAGEWTY")
            throw new Exception("ce n'est pas une image IMAGEWTY");
        // The entry count is read as a 32-bit integer at byte 60, in the machine's byte order, and
        // must lie between 1 and 4096.
        int n = BitConverter.ToInt32(tete, 60);
        if (n <= 0 || n > 4096)
            throw new Exception("nombre de fichiers invraisemblable : " + n);
        byte[] e = new byte[1024];
        for (int i = 0; i < n; i++) {
            // Entry records are 1024 bytes each and follow the header back to back, so entry 0 is
            // at 1024 and entry 2 is at 3072.
            f.Position = 1024L + i * 1024L;
            // A short read ends the scan early, and the method then reports the entry as absent.
            if (f.Read(e, 0, 1024) != 1024) break;
            // The name field is 256 bytes at offset 36, padded with NULs, and is compared exactly
            // with ELEMENT, case included. On a match, the data offset is taken from the unsigned
            // 32-bit value at byte 308.
            if (Encoding.ASCII.GetString(e, 36, 256).TrimEnd('\0') == ELEMENT)
                return BitConverter.ToUInt32(e, 308);
        }
        throw new Exception(ELEMENT + " absent du conteneur");
    }

    static string LireDate(string image) {
        using (FileStream f = new FileStream(image, FileMode.Open, FileAccess.Read)) {
            long off = Trouver(f);
            f.Position = off;
            // 19 bytes is the length of one "yyyy-MM-dd HH:mm:ss" timestamp, the first line of the
            // entry.
            byte[] d = new byte[19];
            f.Read(d, 0, 19);
            return Encoding.ASCII.GetString(d);
        }
    }

    void Agir() {
        string c = chemin.Text;
        if (!File.Exists(c)) { Dire("Fichier introuvable.", true); return; }
        try {
            string avant, apres;
            using (FileStream f = new FileStream(c, FileMode.Open, FileAccess.ReadWrite)) {
                long off = Trouver(f);
                f.Position = off;
                byte[] d = new byte[19];
                f.Read(d, 0, 19);
                avant = Encoding.ASCII.GetString(d);

                // Two lines of 19 characters plus a newline each give 19+1+19+1 = 40 bytes. The
                // second line is 2 seconds after the first.
                DateTime t0 = DateTime.Now;
                string premiere = t0.ToString("yyyy-MM-dd HH:mm:ss");
                string deuxieme = t0.AddSeconds(2).ToString("yyyy-MM-dd HH:mm:ss");
                byte[] nouveau = Encoding.ASCII.GetBytes(premiere + "\n" + deuxieme + "\n");
                // The length is checked before anything is written, so the write never extends
                // past the 40 bytes it replaces.
                if (nouveau.Length != 40)
                    throw new Exception("estampille de " + nouveau.Length + " octets");
                f.Position = off;
                f.Write(nouveau, 0, 40);
                // Flush(true) pushes the bytes through to the disk before they are read back.
                f.Flush(true);

                // Only the first line is read back. If the new time falls in the same second as
                // the stored date, before and after match, and the step below reports a failure.
                f.Position = off;
                f.Read(d, 0, 19);
                apres = Encoding.ASCII.GetString(d);
            }
            // This check runs after the using block, so the file is already closed when the error
            // is shown.
            if (avant == apres) throw new Exception("la date n'a pas change");
            Dire("C'est fait. " + avant + "  ->  " + apres, false);
            MessageBox.Show("C'est fait.\r\n\r\n" + avant + "\r\n     ->\r\n" +
                apres + "\r\n\r\nL'image peut maintenant etre regravee.",
                "Termine", MessageBoxButtons.OK, MessageBoxIcon.Information);
        } catch (Exception e) {
            Dire("Echec : " + e.Message, true);
            MessageBox.Show(e.Message, "Echec", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    void Dire(string texte, bool erreur) {
        etat.Text = texte;
        etat.ForeColor = erreur ? Color.FromArgb(190, 30, 30)
                                : Color.FromArgb(70, 70, 70);
        // Refresh repaints the label at once, so the message appears even while the UI thread
        // stays busy, as it does during the write.
        etat.Refresh();
    }

    /// <summary>
    /// OpenFileDialog needs a single-threaded apartment on the UI thread.
    /// </summary>
    [STAThread]
    static void Main() {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Run blocks until the form is closed.
        Application.Run(new Redater());
    }
}
