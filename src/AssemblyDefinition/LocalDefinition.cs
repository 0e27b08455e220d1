namespace AssemblyDefinition
{
    class LocalDefinition
    {
        public const string copyright_year = "2020";
        public const string description = "Chorus Hub Asset Store";
    }
}
