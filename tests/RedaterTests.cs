/*
 * Drives a Windows Forms tool in the Redater assembly through reflection, calling its private
 * methods and reading its private fields. Tests build throwaway IMAGEWTY files in a per-instance
 * temporary folder, which the constructor creates and Dispose deletes recursively. A Windows Forms
 * timer closes the windows the tool opens, so that calls which wait on a window can return, and it
 * records their titles in fermees for assertions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;

// One class: the window is not thread-safe, so these tests never run side by side.
public class RedaterTests : IDisposable {
    const BindingFlags Tout = BindingFlags.NonPublic | BindingFlags.Public |
        BindingFlags.Static | BindingFlags.Instance;
    static readonly Type Outil = Assembly.Load("Redater").GetType("Redater");
    readonly string dossier = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    readonly List<string> fermees = new List<string>();

    public RedaterTests() { Directory.CreateDirectory(dossier); }
    public void Dispose() { Directory.Delete(dossier, true); }

    static object Appeler(object cible, string nom, params object[] args) {
        // Reflection wraps any exception thrown by the target, so the inner one is rethrown to let
        // tests compare the tool's own message.
        try { return Outil.GetMethod(nom, Tout).Invoke(cible, args); }
        catch (TargetInvocationException e) { throw e.InnerException; }
    }

    static T Champ<T>(object fenetre, string nom) {
        return (T)Outil.GetField(nom, Tout).GetValue(fenetre);
    }

    // An IMAGEWTY container: a 1024-byte header, then one 1024-byte entry per name, each
    // content (its name's index as the date) placed after the table.
    string Image(string magie, int compte, params string[] noms) {
        // The file holds the header, one entry per name, then a 64-byte slot per content. With
        // three names that is 4096 + 192 = 4288 bytes, with contents at 4096, 4160 and 4224.
        byte[] img = new byte[1024 * (noms.Length + 1) + 64 * noms.Length];
        Encoding.ASCII.GetBytes(magie).CopyTo(img, 0);
        // The declared count at offset 60 is written apart from the entries, so a test can make it
        // disagree with them.
        BitConverter.GetBytes(compte).CopyTo(img, 60);
        for (int i = 0; i < noms.Length; i++) {
            int entree = 1024 + i * 1024, contenu = 1024 * (noms.Length + 1) + 64 * i;
            Encoding.ASCII.GetBytes(noms[i]).CopyTo(img, entree + 36);
            // Each entry holds its name at +36 and its content's absolute file offset at +308.
            BitConverter.GetBytes((uint)contenu).CopyTo(img, entree + 308);
            // Index 0 gives 2020-01-01. The text after the newline lets tests check that the read
            // date stops at the line end.
            Encoding.ASCII.GetBytes("2020-01-0" + (i + 1) + " 10:00:00\nreste").CopyTo(img, contenu);
        }
        string chemin = Path.Combine(dossier, Path.GetRandomFileName());
        File.WriteAllBytes(chemin, img);
        return chemin;
    }

    // Closes, on its first tick, every open form but the one given, and keeps their titles.
    Timer Fermer(Form garder) {
        // The timer ticks through the message loop, so it fires only while the called code pumps
        // messages. Stopping it first means it closes forms once. A null garder closes every open
        // form.
        Timer t = new Timer { Interval = 300 };
        t.Tick += delegate {
            t.Stop();
            foreach (Form f in Application.OpenForms.Cast<Form>().ToArray())
                if (f != garder) { fermees.Add(f.Text); f.Close(); }
        };
        t.Start();
        return t;
    }

    [Fact]
    public void MainOuvreLaFenetre() {
        // Main returns only once the timer has closed its window.
        using (Fermer(null)) Appeler(null, "Main");
        Assert.Equal(new[] { "Redater une ROM HY350 Max" }, fermees);
    }

    [Fact]
    public void LireDateTrouveLElementHorsDeLaPremiereEntree() {
        string img = Image("IMAGEWTY", 3, "boot.fex", "sys_config.fex", "sunxi_version.fex");
        // The date is found in the third entry's content, and the result ends before the newline.
        Assert.Equal("2020-01-03 10:00:00", Appeler(null, "LireDate", img));
    }

    [Fact]
    public void TrouverRefuseUneImageIllisible() {
        string court = Path.Combine(dossier, "court.img");
        // At 1023 bytes, the file is one byte short of a full header.
        File.WriteAllBytes(court, new byte[1023]);
        var refus = new[] {
            Tuple.Create(court, "fichier trop court"),
            Tuple.Create(Image("ANDROID!", 1, "sunxi_version.fex"), "ce n'est pas une image IMAGEWTY"),
            Tuple.Create(Image("IMAGEWTY", 0, "sunxi_version.fex"), "nombre de fichiers invraisemblable : 0"),
            Tuple.Create(Image("IMAGEWTY", 2, "boot.fex", "sunxi_version.fex.bak"),
                "sunxi_version.fex absent du conteneur"),
        };
        foreach (var r in refus)
            Assert.Equal(r.Item2, Assert.ThrowsAny<Exception>(() => Appeler(null, "LireDate", r.Item1)).Message);
    }

    [Fact]
    public void AgirPoseUneDateFraicheDeQuaranteOctets() {
        string img = Image("IMAGEWTY", 2, "boot.fex", "sunxi_version.fex");
        byte[] avant = File.ReadAllBytes(img);
        // Content of the second entry: the table ends at 3 × 1024, plus one 64-byte slot, giving
        // 3136.
        int off = 1024 * 3 + 64;
        using (Form fenetre = (Form)Activator.CreateInstance(Outil, true)) {
            Champ<TextBox>(fenetre, "chemin").Text = img;
            using (Fermer(fenetre)) Appeler(fenetre, "Agir");
            byte[] apres = File.ReadAllBytes(img);
            // Two 19-character timestamps, each followed by '\n', fill exactly 40 bytes, which
            // leaves an empty third piece.
            string[] lignes = Encoding.ASCII.GetString(apres, off, 40).Split('\n');
            DateTime premiere = DateTime.ParseExact(lignes[0], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            Assert.Equal(premiere.AddSeconds(2),
                DateTime.ParseExact(lignes[1], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            Assert.Equal("", lignes[2]);
            Assert.InRange(DateTime.Now - premiere, TimeSpan.Zero, TimeSpan.FromMinutes(1));
            // Copying the new 40 bytes into the old image lets the comparison prove nothing else
            // in the file changed.
            Array.Copy(apres, off, avant, off, 40);
            Assert.Equal(avant, apres);
            // The old date is the one Image wrote for index 1.
            Assert.Equal("C'est fait. 2020-01-02 10:00:00  ->  " + lignes[0],
                Champ<Label>(fenetre, "etat").Text);
            // Exactly one extra window, titled Termine, was opened and then closed by the timer.
            Assert.Equal(new[] { "Termine" }, fermees);
        }
    }

    [Fact]
    public void AgirSignaleUnFichierIntrouvable() {
        string absent = Path.Combine(dossier, "parti.img");
        using (Form fenetre = (Form)Activator.CreateInstance(Outil, true)) {
            Champ<TextBox>(fenetre, "chemin").Text = absent;
            using (Fermer(fenetre)) Appeler(fenetre, "Agir");
            Assert.Equal("Fichier introuvable.", Champ<Label>(fenetre, "etat").Text);
            // No extra window was opened for a missing file.
            Assert.Empty(fermees);
        }
        // Agir did not create the missing file.
        Assert.False(File.Exists(absent));
    }
}
