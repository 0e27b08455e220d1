namespace AssemblyDefinition
{
    /// <summary>
    /// AutoBuild tool definition file.
    /// </summary>
    /// <remarks>
    /// AUTO GENERATED FILE.
    /// DO NOT EDIT.
    /// </remarks>
    class GlobalDefinition
    {
        /* generation-time built-in variable */
        protected const string _build_year = "2026";
        protected const string _build_month = "10";
        protected const string _build_day = "20";
        protected const string _filever_major = "11";
        protected const string _filever_minor = "5";
        protected const string _filever_revision = "1";
        protected const string _filever_build_number = "22591";
        protected const string _prodver_major = "11";
        protected const string _prodver_minor = "5";
        protected const string _prodver_revision = "1";
        protected const string _prodver_build_number = "22591";
        protected const string _this_year = "2026";
        protected const string _product_name = "VALRINEX";
        protected const string str_copyright_year = AssemblyDefinition.LocalDefinition.copyright_year + "-" + _this_year;

        /* global variable */
        public const string company_name = "Northwind Media Corp.";
        public const string file_version = "11.5.1.22591";
        public const string product_name = "VALRINEX";
        public const string product_version = "11.5.1.22591";
        public const string legal_trademarks = "VALRINEX is a registered trademark of Northwind Media Corp.";
        public const string legal_copyright = "Copyright (C) " + str_copyright_year + " Northwind Media Corp. All rights reserved.";
        public const string file_description = AssemblyDefinition.LocalDefinition.description;
    }
}
