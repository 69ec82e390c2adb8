/*
 * Declares the WCF service contract that the gateway's client channel implements, with one
 * operation for each remote call. Each operation has fixed action and reply action strings that
 * must match the server's contract exactly. The contract requires a sessionful binding, so each
 * channel is its own session, and the gateway logs in again on a rebuilt channel before it
 * retries. Parameters typed object or object[] are loosely typed and rely on the known-type
 * declarations so that object arrays can travel inside them.
 */
namespace KBpRptlcBD.ServiceReference {
    
    
    /// <summary>
    /// With SessionMode.Required a channel cannot be built on a binding without session support.
    /// ConfigurationName is the contract name a client endpoint in configuration refers to, and
    /// Namespace prefixes every action string below.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [global::System.ServiceModel.ServiceContractAttribute(Namespace="http://kactus", ConfigurationName="ServiceReference.IKBpRptlcWCF", SessionMode=global::System.ServiceModel.SessionMode.Required)]
    public interface IKBpRptlcWCF {
        
        /// <summary>
        /// ServiceKnownType(object[]) lets the serializer carry an object[] where the signature
        /// only says object, as in Delta, OwnerData or the return value.
        /// </summary>
        [global::System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKBpRptlcWCF/AS_ApplyUpdates", ReplyAction="http://kactus/IKBpRptlcWCF/AS_ApplyUpdatesResponse")]
        [global::System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData);
        
        /// <summary>
        /// Params is ref object[] here, so the gateway must wrap scalar and DBNull values into an
        /// array before calling.
        /// </summary>
        [global::System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKBpRptlcWCF/AS_GetRecords", ReplyAction="http://kactus/IKBpRptlcWCF/AS_GetRecordsResponse")]
        [global::System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData);
        
        /// <summary>
        /// Data is typed object[], so the gateway turns a DBNull variant into {""} first.
        /// </summary>
        [global::System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKBpRptlcWCF/AS_DataRequest", ReplyAction="http://kactus/IKBpRptlcWCF/AS_DataRequestResponse")]
        [global::System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        object AS_DataRequest(string ProviderName, object[] Data);
        
        /// <summary>
        /// Takes no arguments and declares no known type, unlike most operations here.
        /// </summary>
        [global::System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKBpRptlcWCF/AS_GetProviderNames", ReplyAction="http://kactus/IKBpRptlcWCF/AS_GetProviderNamesResponse")]
        object AS_GetProviderNames();
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKBpRptlcWCF/AS_GetParams", ReplyAction="http://kactus/IKBpRptlcWCF/AS_GetParamsResponse")]
        [global::System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        object AS_GetParams(string ProviderName, ref object OwnerData);
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKBpRptlcWCF/AS_RowRequest", ReplyAction="http://kactus/IKBpRptlcWCF/AS_RowRequestResponse")]
        [global::System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData);
        
        /// <summary>
        /// The ref parameters make the service's changes to Params and OwnerData come back in the
        /// reply message.
        /// </summary>
        [global::System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKBpRptlcWCF/AS_Execute", ReplyAction="http://kactus/IKBpRptlcWCF/AS_ExecuteResponse")]
        [global::System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData);
        
        /// <summary>
        /// Returns an integer code with an output array and error text; the gateway treats 1 as a
        /// failed login.
        /// </summary>
        [global::System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKBpRptlcWCF/ProgramLogin", ReplyAction="http://kactus/IKBpRptlcWCF/ProgramLoginResponse")]
        [global::System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError);
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKBpRptlcWCF/Generic", ReplyAction="http://kactus/IKBpRptlcWCF/GenericResponse")]
        [global::System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        int Generic(object[] pDataIN, out object[] pDataOUT);
        
        /// <summary>
        /// Returns a plain DateTime and takes no object parameters, so no known type is declared.
        /// </summary>
        [global::System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKBpRptlcWCF/BuscarFechaServidor", ReplyAction="http://kactus/IKBpRptlcWCF/BuscarFechaServidorResponse")]
        System.DateTime BuscarFechaServidor();
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKBpRptlcWCF/ActualizarSalidas", ReplyAction="http://kactus/IKBpRptlcWCF/ActualizarSalidasResponse")]
        void ActualizarSalidas(string pStCodProg);
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKBpRptlcWCF/BuscarPathProgramaArreglo", ReplyAction="http://kactus/IKBpRptlcWCF/BuscarPathProgramaArregloResponse")]
        [global::System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT);
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKBpRptlcWCF/GenerarRMT", ReplyAction="http://kactus/IKBpRptlcWCF/GenerarRMTResponse")]
        [global::System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        int GenerarRMT(object[] pDataIN);
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKBpRptlcWCF/AsignaEmpresa", ReplyAction="http://kactus/IKBpRptlcWCF/AsignaEmpresaResponse")]
        [global::System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        void AsignaEmpresa(object[] pDataIN);
        
        /// <summary>
        /// Like ProgramLogin, returns an integer with an output array and error text in out
        /// parameters.
        /// </summary>
        [global::System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKBpRptlcWCF/EjecutarSQL", ReplyAction="http://kactus/IKBpRptlcWCF/EjecutarSQLResponse")]
        [global::System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError);
    }
}
