// Stand-in for the maker's framework: the replication instructions. The replication server is not rebuilt:
// ContexteMetier.SendToReplicateur runs each instruction's SQL on this database, values as parameters.
using System.Collections.Generic;
using System.Linq;
using RepCommon;

namespace RepCommon
{
    public class Field
    {
        public string Nom { get; }
        public object Valeur { get; }

        public Field(string nom, object valeur)
        {
            Nom = nom;
            Valeur = valeur;
        }
    }

    public class Fields : List<Field>
    { }
}

namespace RepCommon.Constantes
{
    public enum RepPriorities { CPNormal, low }

    public enum JobTypes { JtReplicateLocal, globalLevelOperationsSetImmediate }
}

namespace RepGestionBase.Replication
{
    public abstract class Instruction
    {
        internal string Sql;
        internal object[] Valeurs;
    }

    public class Instructions : List<Instruction>
    { }

    /// <summary>
    /// DELETE FROM table WHERE no_table = no.
    /// </summary>
    public class InstructionDelete : Instruction
    {
        /// <summary>
        /// Kept as the callers set it; the stand-in applies every delete alike.
        /// </summary>
        public bool Erreur = true;

        public InstructionDelete(string table, string no)
        {
            Sql = $"DELETE FROM {table} WHERE no_{table} = $1";
            Valeurs = new object[] { long.Parse(no) };
        }
    }

    /// <summary>
    /// UPDATE table SET field = value, … WHERE no_table = no.
    /// </summary>
    public class InsUpdateMagic : Instruction
    {
        public InsUpdateMagic(string table, Field champ, long no) : this(table, new[] { champ }, no) { }
        public InsUpdateMagic(string table, Field champ1, Field champ2, long no) : this(table, new[] { champ1, champ2 }, no) { }
        public InsUpdateMagic(string table, Field champ1, Field champ2, Field champ3, long no) : this(table, new[] { champ1, champ2, champ3 }, no) { }

        public InsUpdateMagic(string table, Field[] champs, long no)
        {
            Sql = $"UPDATE {table} SET {string.Join(", ", champs.Select((c, i) => $"{c.Nom} = ${i + 1}"))} WHERE no_{table} = ${champs.Length + 1}";
            Valeurs = champs.Select(c => c.Valeur).Append(no).ToArray();
        }
    }
}
