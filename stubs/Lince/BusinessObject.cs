// Stand-in for the maker's QUAVIREX.Lince framework: base of the persisted entities.
namespace QUAVIREX.Lince
{
    public abstract class BusinessObject
    {
        public bool isRecorded { get; set; }
        public bool isModified { get; set; }

        // Update parameter values as last loaded or saved; DALObject.Save compares against it.
        internal string retrato;

        public abstract DALObject GetDAL();
        public abstract string GetKeyString();
        public abstract void SetKey(string keyString);
        public abstract string GetObjectDescription();

        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }

        public void Save(ClientEnvironment env)
        {
            GetDAL().Save(this, env);
        }
    }
}
