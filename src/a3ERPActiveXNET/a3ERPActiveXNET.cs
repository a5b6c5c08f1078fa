/*
 * Declares COM interop types for an ActiveX component. IEnlace manages a company connection and
 * user login, and IMaestro opens a named master to create, find, edit, save, cancel or delete
 * records. Both interfaces pair Iniciar with Acabar and report progress through an Estado property
 * backed by one of the enums. ComImport with TypeIdentifier makes these embedded interop types,
 * matched to the component's types by GUID. Each member binds to its COM counterpart by DispId, so
 * those numbers must not change.
 */
namespace a3ERPActiveXNET
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    /// <summary>
    /// InternalCall members have no managed body; the runtime forwards each call through COM
    /// interop to the DispId given.
    /// </summary>
    [Guid("FE236540-7BF3-4B69-84EF-A4D65271495B"), ComImport, TypeIdentifier]
    public interface IEnlace
    {
        /// <summary>
        /// sUbicacion is Optional, so a caller may supply only the company.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(3)]
        void Iniciar([In, MarshalAs(UnmanagedType.BStr)] string sEmpresa, [In, MarshalAs(UnmanagedType.BStr), Optional] string sUbicacion);
        [MethodImpl(MethodImplOptions.InternalCall), DispId(4)]
        void Acabar();
        [DispId(5)]
        EstadoEnlace Estado { [MethodImpl(MethodImplOptions.InternalCall), DispId(5)] get; }
        [MethodImpl(MethodImplOptions.InternalCall), DispId(9)]
        bool SelecEmpresa();
        [MethodImpl(MethodImplOptions.InternalCall), DispId(10)]
        bool SelecEmpresaActiva();
        [DispId(11)]
        string EmpresaActiva { [MethodImpl(MethodImplOptions.InternalCall), DispId(11)] [return: MarshalAs(UnmanagedType.BStr)] get; }
        /// <summary>
        /// Both accessors share DispId 12 as the property get and put of a single COM property.
        /// </summary>
        [DispId(12)]
        bool RaiseOnException { [MethodImpl(MethodImplOptions.InternalCall), DispId(12)] get; [MethodImpl(MethodImplOptions.InternalCall), DispId(12)] [param: In] set; }
        [DispId(13)]
        string Conexion { [MethodImpl(MethodImplOptions.InternalCall), DispId(13)] [return: MarshalAs(UnmanagedType.BStr)] get; }
        [MethodImpl(MethodImplOptions.InternalCall), DispId(202)]
        bool LoginUsuario([In, MarshalAs(UnmanagedType.BStr)] string sUsuario, [In, MarshalAs(UnmanagedType.BStr)] string sPassword);
        [DispId(206)]
        string Usuario { [MethodImpl(MethodImplOptions.InternalCall), DispId(206)] [return: MarshalAs(UnmanagedType.BStr)] get; }
        [DispId(215)]
        bool VerBarraDeProgreso { [MethodImpl(MethodImplOptions.InternalCall), DispId(215)] get; [MethodImpl(MethodImplOptions.InternalCall), DispId(215)] [param: In] set; }
    }

    [Guid("B3360794-F048-45B7-BFF7-6496E86DC3EB"), ComImport, TypeIdentifier]
    public interface IMaestro
    {
        [MethodImpl(MethodImplOptions.InternalCall), DispId(1)]
        void Iniciar([In, MarshalAs(UnmanagedType.BStr)] string sNombre);
        [MethodImpl(MethodImplOptions.InternalCall), DispId(2)]
        void Acabar();
        [MethodImpl(MethodImplOptions.InternalCall), DispId(3)]
        void Nuevo();
        [MethodImpl(MethodImplOptions.InternalCall), DispId(5)]
        void Guarda([In] bool bSobreescribir);
        /// <summary>
        /// UnmanagedType.Struct marshals the key as a VARIANT, so any boxed value such as a string
        /// or an integer can be passed.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(13)]
        bool Buscar([In, MarshalAs(UnmanagedType.Struct)] object V);
        [MethodImpl(MethodImplOptions.InternalCall), DispId(16)]
        void Edita();
        [MethodImpl(MethodImplOptions.InternalCall), DispId(18)]
        void Cancelar();
        [MethodImpl(MethodImplOptions.InternalCall), DispId(23)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string NuevoCodigoNum();
        /// <summary>
        /// The type here is EstadoEntidad, not EstadoMaestro, so callers compare against
        /// estSINESTADO through estEDICION.
        /// </summary>
        [DispId(6)]
        EstadoEntidad Estado { [MethodImpl(MethodImplOptions.InternalCall), DispId(6)] get; }
        /// <summary>
        /// IndexerName gives this indexer the COM name AsString; it reads and writes a field by
        /// name as a BSTR through DispId 29.
        /// </summary>
        [IndexerName("AsString"), DispId(29)]
        string this[[In, MarshalAs(UnmanagedType.BStr)] string sCampo] { [MethodImpl(MethodImplOptions.InternalCall), DispId(29)] [return: MarshalAs(UnmanagedType.BStr)] get; [MethodImpl(MethodImplOptions.InternalCall), DispId(29)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        [MethodImpl(MethodImplOptions.InternalCall), SpecialName, DispId(31)]
        int get_AsInteger([In, MarshalAs(UnmanagedType.BStr)] string sCampo);
        /// <summary>
        /// 0x1f is 31, so this setter and get_AsInteger form one indexed property with AsInteger as
        /// its name.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), SpecialName, DispId(0x1f)]
        void set_AsInteger([In, MarshalAs(UnmanagedType.BStr)] string sCampo, [In] int Value);
        [MethodImpl(MethodImplOptions.InternalCall), DispId(4)]
        void Borrar();
        /// <summary>
        /// Read/write flag sharing DispId 204 for its get and put.
        /// </summary>
        [DispId(204)]
        bool OmitirMensajes { [MethodImpl(MethodImplOptions.InternalCall), DispId(204)] get; [MethodImpl(MethodImplOptions.InternalCall), DispId(204)] [param: In] set; }
    }

    /// <summary>
    /// TypeIdentifier with a scope GUID and a full type name lets this enum be treated as
    /// equivalent to the component's own type.
    /// </summary>
    [Guid("01CB8E24-A312-40A7-9171-CC590933B23E"), TypeIdentifier("c29630b5-f172-4ed9-8d55-f0579e0f571e", "a3ERPActiveXNET.EstadoEnlace")]
    public enum EstadoEnlace
    {
        /// <summary>
        /// Values are implicit: 0, 1 and 2. Reordering the members would change the numbers
        /// exchanged with COM.
        /// </summary>
        estNOACTIVO,
        estACTIVO,
        estCONECTADO
    }

    [Guid("10B35F97-533C-480F-B7AA-67F0A21E1D2C"), TypeIdentifier("c29630b5-f172-4ed9-8d55-f0579e0f571e", "a3ERPActiveXNET.EstadoMaestro")]
    public enum EstadoMaestro
    {
        /// <summary>
        /// Values are implicit, from estM_NOACTIVO = 0 up to estM_EDICION = 3.
        /// </summary>
        estM_NOACTIVO,
        estM_ACTIVO,
        estM_NUEVO,
        estM_EDICION
    }

    /// <summary>
    /// State of a master opened with IMaestro.Iniciar; same ordering rule as EstadoEnlace.
    /// </summary>
    [Guid("5E0C6B1A-3D47-4C2E-9B8F-2A61D4E7C305"), TypeIdentifier("c29630b5-f172-4ed9-8d55-f0579e0f571e", "a3ERPActiveXNET.EstadoEntidad")]
    public enum EstadoEntidad
    {
        /// <summary>
        /// estSINESTADO is 0, so an unset EstadoEntidad reads as no state.
        /// </summary>
        estSINESTADO,
        estACTIVO,
        estNUEVO,
        estEDICION
    }
}
