/*
 * Holds a fixed, ordered list of manual pages built once in the static constructor. It answers
 * three questions: which page belongs to a level, which page has a given id, and which pages a
 * player has unlocked so far. A page tied to a level is unlocked once that level is solved, and a
 * page whose LevelId is null is always shown. Every lookup scans the list from the start and
 * returns the first match, so insertion order in the static constructor is both the display order
 * and the tie-breaker for duplicates.
 */
using System.Collections.Generic;

namespace OBDALIA.Core
{
    /// <summary>
    /// Plain data holder with public mutable fields, so a change made through a page returned here
    /// is seen by every later lookup.
    /// </summary>
    public class ManualPage
    {
        public string Id;
        public string Title;
        public string LevelId;     // la rubrique d'un niveau se débloque avec lui
        public string Body;
        /// <summary>
        /// Defaults to ManualFigure.None when the constructor is called without a figure.
        /// </summary>
        public ManualFigure Figure;

        /// <summary>
        /// Parameter order is id, level id, title, body, which is not the field order; the calls in
        /// the static constructor pass the level id second.
        /// </summary>
        public ManualPage(string id, string levelId, string title, string body, ManualFigure figure = ManualFigure.None)
        {
            Id = id;
            LevelId = levelId;
            Title = title;
            Body = body;
            Figure = figure;
        }
    }

    public static class Manual
    {
        /// <summary>
        /// Assigned once, at the end of the static constructor.
        /// </summary>
        private static readonly List<ManualPage> _pages;

        /// <summary>
        /// Toutes les rubriques, y compris celles qui ne sont pas encore atteintes.
        /// </summary>
        public static IList<ManualPage> All
        {
            // Returns the backing list itself rather than a copy, so adding or removing through it
            // changes what ForLevel, Find and Unlocked see.
            get { return _pages; }
        }

        /// <summary>La rubrique propre à un niveau, ou null s'il n'en a pas.</summary>
        public static ManualPage ForLevel(string levelId)
        {
            // Without this guard a null levelId would match the first page whose LevelId is null,
            // which is a page that belongs to no level.
            if (levelId == null) return null;
            // If several pages share a level, the one added first wins.
            foreach (var page in _pages)
                if (page.LevelId == levelId) return page;
            return null;
        }

        /// <summary>
        /// Unlike ForLevel, a null id is not rejected up front; it matches only a page whose Id is
        /// null.
        /// </summary>
        public static ManualPage Find(string id)
        {
            foreach (var page in _pages)
                if (page.Id == id) return page;
            return null;
        }

        /// <summary>Les rubriques déjà acquises, dans l'ordre du manuel.</summary>
        public static List<ManualPage> Unlocked(GameProgress progress)
        {
            // Builds a new list on each call, in manual order. With a null progress only
            // level-free pages pass; for example, after solving only "not_gate", the result is
            // just "portes_universelles".
            var result = new List<ManualPage>();
            foreach (var page in _pages)
                if (page.LevelId == null || (progress != null && progress.IsSolved(page.LevelId)))
                    result.Add(page);
            return result;
        }

        /// <summary>
        /// Builds the pages into a local list and stores it in _pages only after every page is
        /// added.
        /// </summary>
        static Manual()
        {
            var pages = new List<ManualPage>();

            // The four pages are tied, in order, to levels not_gate, nor_gate, memoire_1bit and
            // not_octet; that order is the order Unlocked returns them in.
            pages.Add(new ManualPage(
                "portes_universelles", "not_gate",
                "Une seule porte suffit",
                "Tu viens de fabriquer un inverseur avec une NAND, et rien d'autre. Ce n'est pas une astuce : c'est une propriété.\n\n"
                + "La NAND est dite universelle. Avec elle seule, on peut construire n'importe quelle fonction logique — le NON, le ET, le OU, et de proche en proche tout ce qu'un ordinateur sait calculer.\n\n"
                + "Elle n'est pas la seule. La NOR — « ni l'un ni l'autre » — l'est tout autant : en partant d'elle seule, on refait pareillement toutes les portes, puis la machine entière. Un inverseur, par exemple, s'obtient en reliant les deux entrées d'une NOR ensemble, exactement comme avec une NAND.\n\n"
                + "Et ce sont les deux seules. Aucune autre porte à deux entrées n'a ce pouvoir : ni ET, ni OU, ni le OU exclusif. Il leur manque toujours l'inversion, qu'elles sont incapables de produire à partir d'elles-mêmes. C'est là tout le secret — une porte universelle est une porte qui sait déjà dire non.\n\n"
                + "C'est pourquoi ce jeu ne t'en donne qu'une au départ. Ce n'est pas une brimade, c'est le fait remarquable dont tout le reste découle : d'un seul geste répété, on obtient une machine.\n\n"
                + "Les usines le font pour la même raison. Graver un seul motif des millions de fois coûte bien moins cher que d'en graver dix différents, et un circuit qui n'emploie qu'un type de porte se vérifie plus facilement."));

            // This is the one page here that passes a figure; the others get ManualFigure.None.
            pages.Add(new ManualPage(
                "de_morgan", "nor_gate",
                "Les lois de De Morgan",
                "Tu as maintenant OR et NOR sous la main. Regarde leurs tables de vérité : ce sont les mêmes, à une inversion près.\n\n"
                + "C'est vrai des quatre portes de base, et ça s'énonce en deux lois. Inverser la sortie fait passer de OR à NOR, et de AND à NAND — c'est ce que dit le petit rond au bout d'une porte. Inverser les deux entrées fait passer de OR à NAND, et de AND à NOR.\n\n"
                + "Autrement dit : « pas (a et b) » revient à « (pas a) ou (pas b) ». Et « pas (a ou b) » revient à « (pas a) et (pas b) ». Nier une conjonction la retourne en disjonction, et réciproquement.\n\n"
                + "On s'en sert tout le temps, et pour une raison très pratique : quand une porte manque, ou qu'elle coûte trop cher, on la remplace par sa jumelle entourée d'inverseurs. C'est d'ailleurs exactement ce que tu viens de faire en partant de la seule NAND.",
                ManualFigure.DeMorgan));

            pages.Add(new ManualPage(
                "memoire", "memoire_1bit",
                "Se souvenir, c'est boucler",
                "Jusqu'ici, tes circuits n'avaient pas de passé : les mêmes entrées donnaient toujours les mêmes sorties. Celui-ci se souvient. Ce qui a changé tient en un mot : la sortie revient sur l'entrée.\n\n"
                + "Une boucle, dans un circuit combinatoire, est normalement une faute — le signal tourne en rond et ne se stabilise jamais. C'est ce que le jeu appelle une oscillation. Mais une boucle bien construite a deux états stables, et elle reste dans celui où on l'a mise. Elle ne calcule plus : elle retient.\n\n"
                + "Toute mémoire d'ordinateur repose là-dessus, du registre du processeur à la mémoire vive. Un bit conservé, ce n'est pas une chose rangée quelque part : c'est un courant qui s'entretient lui-même.\n\n"
                + "C'est aussi pourquoi ces niveaux ne montrent plus une table de vérité mais un chronogramme : les mêmes entrées peuvent donner deux sorties différentes selon ce qui s'est passé avant."));

            pages.Add(new ManualPage(
                "octet_huit_fils", "not_octet",
                "Un octet, c'est huit fils",
                "Le câble épais qui porte un octet n'existe pas. C'est un dessin.\n\n"
                + "Aucun fil ne transporte huit bits à la fois. Un octet voyage de deux manières : sur huit fils séparés lus au même instant — c'est le cas ici — ou sur un seul fil en huit instants successifs, ce qui demande une horloge et un registre à chaque bout. L'USB et l'Ethernet font le second ; l'intérieur d'une puce fait le premier.\n\n"
                + "Il n'y a pas de troisième voie. En particulier, ce ne sont pas des tensions qui s'additionneraient : la logique numérique tient à deux niveaux et un seuil, et c'est ce qui la rend fiable. Chaque porte traversée renettoie le signal vers 0 ou vers 1, si bien qu'on peut en enchaîner des milliards sans que l'information se dégrade.\n\n"
                + "Le splitter et le maker ne sont donc pas des composants : ils ne calculent rien. Le splitter dit « ces huit fils que je dessinais d'un trait, montre-les séparément », et le maker dit l'inverse. C'est une notation, pas une machine — et c'est pour ça qu'ils te sont donnés au lieu d'être à construire."));

            _pages = pages;
        }
    }
}
