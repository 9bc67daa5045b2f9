namespace VELLAREN.Core {
    using System;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Build.Tasks.StronglyTypedResourceBuilder", "15.1.0.0")]
    [System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public class Strings_es {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Strings_es() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("VELLAREN.Core.Strings.es", typeof(Strings_es).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Acerca de %@.
        /// </summary>
        public static string AboutApp_FORMAT {
            get {
                return ResourceManager.GetString("AboutApp_FORMAT", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No se encontraron puertos disponibles para el Authorization Service al que se enlazará.
        /// </summary>
        public static string AcsNoAvailablePortsMessage {
            get {
                return ResourceManager.GetString("AcsNoAvailablePortsMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Añadir perfil.
        /// </summary>
        public static string AddProfile {
            get {
                return ResourceManager.GetString("AddProfile", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Estoy de acuerdo.
        /// </summary>
        public static string Agree {
            get {
                return ResourceManager.GetString("Agree", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Ya hay una instancia de OpenVPN en ejecución. ¿Desea cerrarla y continuar?.
        /// </summary>
        public static string AnotherVPNProcessQuestion {
            get {
                return ResourceManager.GetString("AnotherVPNProcessQuestion", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No se puede acceder a la carpeta de datos de la aplicación %@.
        /// </summary>
        public static string AppDataFolderReadWriteError_FORMAT {
            get {
                return ResourceManager.GetString("AppDataFolderReadWriteError_FORMAT", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Se detectó un error en la aplicación.
        /// </summary>
        public static string ApplicationCrashDetected {
            get {
                return ResourceManager.GetString("ApplicationCrashDetected", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Se ha producido un error en la aplicación. Este error puede deberse a que Dell Backup and Recovery modificó los archivos de red durante la ejecución de la aplicación.
        ///
        ///AWS Client VPN detectó este error y se está cerrando ahora.
        ///
        ///Comuníquese con su administrador de TI para obtener ayuda.
        /// </summary>
        public static string ApplicationCrashDetectedDueToDellBackupAndRecoveryMessage {
            get {
                return ResourceManager.GetString("ApplicationCrashDetectedDueToDellBackupAndRecoveryMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Se produjo un error en la aplicación MelnoRo. Puede deberse a que el sistema operativo modificó los archivos de red mientras el producto estaba en ejecución. MelnoRo detectó este error y está finalizando en este momento. Para ver los detalles del registro, seleccione Sí. ¿Desea abrir el registro de sistema?.
        /// </summary>
        public static string ApplicationCrashDetectedMessage {
            get {
                return ResourceManager.GetString("ApplicationCrashDetectedMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Los registros se enviaron correctamente a AWS. ID de referencia: %1$@. ID de carga: %2$@..
        /// </summary>
        public static string ApplicationCrashLogsSentSuccess_FORMAT {
            get {
                return ResourceManager.GetString("ApplicationCrashLogsSentSuccess_FORMAT", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Error al cargar los registros
        /// </summary>
        public static string ApplicationCrashLogsUploadFailure {
            get {
                return ResourceManager.GetString("ApplicationCrashLogsUploadFailure", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to AWS Client VPN.
        /// </summary>
        public static string AppName {
            get {
                return ResourceManager.GetString("AppName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Acuerdo de cliente de AWS.
        /// </summary>
        public static string AWSCustomerAgreement {
            get {
                return ResourceManager.GetString("AWSCustomerAgreement", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Aviso de privacidad de AWS.
        /// </summary>
        public static string AWSPrivacyNotice {
            get {
                return ResourceManager.GetString("AWSPrivacyNotice", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Condiciones del servicio de AWS.
        /// </summary>
        public static string AWSServiceTerms {
            get {
                return ResourceManager.GetString("AWSServiceTerms", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Abrir todo.
        /// </summary>
        public static string BringAllToFront {
            get {
                return ResourceManager.GetString("BringAllToFront", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No se detectó ningún navegador web instalado en el sistema predeterminado. Instale un navegador y vuelva a intentarlo..
        /// </summary>
        public static string BrowserNotFound {
            get {
                return ResourceManager.GetString("BrowserNotFound", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Cancelar.
        /// </summary>
        public static string Cancel {
            get {
                return ResourceManager.GetString("Cancel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No se puede recuperar un certificado válido del almacén con el identificador especificado.
        /// </summary>
        public static string CertNotFoundInCertStoreMessage {
            get {
                return ResourceManager.GetString("CertNotFoundInCertStoreMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Tipo de selección de certificado de PKCS#11 que no se ha implementado..
        /// </summary>
        public static string CertSelectTypeNotSupportedMessage {
            get {
                return ResourceManager.GetString("CertSelectTypeNotSupportedMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Elija un perfil. Si ha recibido un archivo AWS Client VPN de su administrador de TI, elija Crear perfil y, a continuación, Examinar para importar el archivo..
        /// </summary>
        public static string ChooseCreateProfile {
            get {
                return ResourceManager.GetString("ChooseCreateProfile", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to  Seleccione un archivo de configuración de AWS Client VPN.
        /// </summary>
        public static string ConfigFileFieldRequiredMessage {
            get {
                return ResourceManager.GetString("ConfigFileFieldRequiredMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Hemos detectado conflictos de rutas entre CIDR locales y destinos que se han establecido a través de la conexión VPN. Elimine los destinos o CIDR locales y vuelva a intentar la conexión..
        /// </summary>
        public static string ConflictingRouteErrorFormat {
            get {
                return ResourceManager.GetString("ConflictingRouteErrorFormat", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Conectarse.
        /// </summary>
        public static string Connect {
            get {
                return ResourceManager.GetString("Connect", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Intento de conexión cancelado por el usuario.
        /// </summary>
        public static string ConnectAttemptCancelled {
            get {
                return ResourceManager.GetString("ConnectAttemptCancelled", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Conectado.
        /// </summary>
        public static string Connected {
            get {
                return ResourceManager.GetString("Connected", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Actualmente, AWS Client VPN está conectado a &quot;%1$@&quot;..
        /// </summary>
        public static string ConnectedMessage {
            get {
                return ResourceManager.GetString("ConnectedMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Conexiones%@.
        /// </summary>
        public static string ConnectedProfilesHeader {
            get {
                return ResourceManager.GetString("ConnectedProfilesHeader", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No tiene conexiones VPN.
        /// </summary>
        public static string ConnectedProfilesListEmptyPlaceholder {
            get {
                return ResourceManager.GetString("ConnectedProfilesListEmptyPlaceholder", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Conexiones.
        /// </summary>
        public static string ConnectedProfilesListName {
            get {
                return ResourceManager.GetString("ConnectedProfilesListName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Conectando.
        /// </summary>
        public static string Connecting {
            get {
                return ResourceManager.GetString("Connecting", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Conectando....
        /// </summary>
        public static string ConnectingEllipsis {
            get {
                return ResourceManager.GetString("ConnectingEllipsis", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to AWS Client VPN se está conectando a &quot;%1$@&quot;..
        /// </summary>
        public static string ConnectingMessage {
            get {
                return ResourceManager.GetString("ConnectingMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Detalles de conexión.
        /// </summary>
        public static string ConnectionDetails {
            get {
                return ResourceManager.GetString("ConnectionDetails", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Detalles de la conexión.
        /// </summary>
        public static string ConnectionDetailsLabel {
            get {
                return ResourceManager.GetString("ConnectionDetailsLabel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Se detectó un problema con la conexión VPN. Intente volver a conectarse a su VPN..
        /// </summary>
        public static string ConnectionErrorMessage {
            get {
                return ResourceManager.GetString("ConnectionErrorMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Conexión %@.
        /// </summary>
        public static string ConnectionMenuName {
            get {
                return ResourceManager.GetString("ConnectionMenuName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to  Esquema de conexión no compatible.
        /// </summary>
        public static string ConnectionProfileNotSupported {
            get {
                return ResourceManager.GetString("ConnectionProfileNotSupported", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Estado de la conexión.
        /// </summary>
        public static string ConnectionStatus {
            get {
                return ResourceManager.GetString("ConnectionStatus", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to ¿Desea conectarse a &quot;%1$@&quot;?.
        /// </summary>
        public static string ConnectMessage {
            get {
                return ResourceManager.GetString("ConnectMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Continuar.
        /// </summary>
        public static string Continue {
            get {
                return ResourceManager.GetString("Continue", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Copiar.
        /// </summary>
        public static string Copy {
            get {
                return ResourceManager.GetString("Copy", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Error desconocido del proceso OpenVPN. Código de salida: %d..
        /// </summary>
        public static string CrmFatalMessage {
            get {
                return ResourceManager.GetString("CrmFatalMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Error desconocido no fatal del proceso OpenVPN. Código de salida: %d..
        /// </summary>
        public static string CrmNonFatalMessage {
            get {
                return ResourceManager.GetString("CrmNonFatalMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Cortar.
        /// </summary>
        public static string Cut {
            get {
                return ResourceManager.GetString("Cut", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Se ha producido un error con errores no especificados. Puede comprobar el registro para más detalles..
        /// </summary>
        public static string DefaultConnectionFailureMessage {
            get {
                return ResourceManager.GetString("DefaultConnectionFailureMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Eliminar.
        /// </summary>
        public static string Delete {
            get {
                return ResourceManager.GetString("Delete", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Eliminar perfil.
        /// </summary>
        public static string DeleteProfile {
            get {
                return ResourceManager.GetString("DeleteProfile", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No se puede acceder al recurso debido a permisos insuficientes..
        /// </summary>
        public static string DIResolveUnauthorizedAccessMessage {
            get {
                return ResourceManager.GetString("DIResolveUnauthorizedAccessMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No estoy de acuerdo.
        /// </summary>
        public static string Disagree {
            get {
                return ResourceManager.GetString("Disagree", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Desconectar.
        /// </summary>
        public static string Disconnect {
            get {
                return ResourceManager.GetString("Disconnect", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Desconectado.
        /// </summary>
        public static string Disconnected {
            get {
                return ResourceManager.GetString("Disconnected", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No se ha encontrado ninguna conexión..
        /// </summary>
        public static string DisconnectedProfilesListEmptyPlaceholder {
            get {
                return ResourceManager.GetString("DisconnectedProfilesListEmptyPlaceholder", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Cree un perfil para conectarse a una conexión segura..
        /// </summary>
        public static string DisconnectedProfilesListEmptyPlaceholderDescription {
            get {
                return ResourceManager.GetString("DisconnectedProfilesListEmptyPlaceholderDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Otras conexiones.
        /// </summary>
        public static string DisconnectedProfilesListName {
            get {
                return ResourceManager.GetString("DisconnectedProfilesListName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Desconectando.
        /// </summary>
        public static string Disconnecting {
            get {
                return ResourceManager.GetString("Disconnecting", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Desconectando....
        /// </summary>
        public static string DisconnectingEllipsis {
            get {
                return ResourceManager.GetString("DisconnectingEllipsis", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to AWS Client VPN se está desconectando de &quot;%1$@&quot;..
        /// </summary>
        public static string DisconnectingMessage {
            get {
                return ResourceManager.GetString("DisconnectingMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Desconectar de.
        /// </summary>
        public static string DisconnectTrayIconSectionName {
            get {
                return ResourceManager.GetString("DisconnectTrayIconSectionName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Nombre para mostrar.
        /// </summary>
        public static string DisplayName {
            get {
                return ResourceManager.GetString("DisplayName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Nombre para mostrar.
        /// </summary>
        public static string DisplayNameFieldRequiredMessage {
            get {
                return ResourceManager.GetString("DisplayNameFieldRequiredMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to El nombre para mostrar ya está en uso. Especifique un nombre único..
        /// </summary>
        public static string DisplayNameTakenMessage {
            get {
                return ResourceManager.GetString("DisplayNameTakenMessage", resourceCulture);
            }
        }
        
        public static string DnsAlreadySetErrorFormat {
            get {
                return ResourceManager.GetString("DnsAlreadySetErrorFormat", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Hemos detectado un intento del servidor de establecer redirect-gateway o dhcp-option directivas. La aplicación no permite estas directivas de push por razones de seguridad, por lo que hemos cerrado la conexión. Para prevenir esta situación en el futuro, establezca full-tunnel false en su archivo de configuración cliente..
        /// </summary>
        public static string DnsNotAllowedError {
            get {
                return ResourceManager.GetString("DnsNotAllowedError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Listo.
        /// </summary>
        public static string Done {
            get {
                return ResourceManager.GetString("Done", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Descargando.
        /// </summary>
        public static string Downloading {
            get {
                return ResourceManager.GetString("Downloading", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Descargar e instalar.
        /// </summary>
        public static string DownloadInstall {
            get {
                return ResourceManager.GetString("DownloadInstall", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Editar.
        /// </summary>
        public static string Edit {
            get {
                return ResourceManager.GetString("Edit", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Punto final.
        /// </summary>
        public static string Endpoint {
            get {
                return ResourceManager.GetString("Endpoint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Error.
        /// </summary>
        public static string ErrorState {
            get {
                return ResourceManager.GetString("ErrorState", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Salir.
        /// </summary>
        public static string Exit {
            get {
                return ResourceManager.GetString("Exit", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Detalles adicionales: %1$@.
        /// </summary>
        public static string FailedConnectionDetailsMessage {
            get {
                return ResourceManager.GetString("FailedConnectionDetailsMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No se ha podido conectar a &quot;%1$@&quot;..
        /// </summary>
        public static string FailedToConnectMessage {
            get {
                return ResourceManager.GetString("FailedToConnectMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Parece que el proceso web de autenticación SAML se ha cancelado inesperadamente. Vuelva a intentarlo..
        /// </summary>
        public static string FederationSessionEndMessage {
            get {
                return ResourceManager.GetString("FederationSessionEndMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Se requiere un nombre para mostrar.
        /// </summary>
        public static string FieldRequiredMessage {
            get {
                return ResourceManager.GetString("FieldRequiredMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to El uso de &quot;\&quot; en este contexto no está permitido..
        /// </summary>
        public static string FileBadBackslashUsageMessage {
            get {
                return ResourceManager.GetString("FileBadBackslashUsageMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to El archivo seleccionado no existe.
        /// </summary>
        public static string FileDoesNotExistErrorMessage {
            get {
                return ResourceManager.GetString("FileDoesNotExistErrorMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Archivo.
        /// </summary>
        public static string FileMenuName {
            get {
                return ResourceManager.GetString("FileMenuName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Intentó acceder a un archivo que no existe: %s..
        /// </summary>
        public static string FileNotFoundExceptionFormat {
            get {
                return ResourceManager.GetString("FileNotFoundExceptionFormat", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to El tamaño máximo de archivo autorizado es de %1$@ MB..
        /// </summary>
        public static string FileSizeMessage {
            get {
                return ResourceManager.GetString("FileSizeMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Hemos detectado un intento del servidor de establecer redirect-gateway directiva. La aplicación no permite estas directivas de push por razones de seguridad, por lo que hemos cerrado la conexión. Para prevenir esta situación en el futuro, establezca full-tunnel false en su archivo de configuración cliente..
        /// </summary>
        public static string FullTunnelNotAllowedError {
            get {
                return ResourceManager.GetString("FullTunnelNotAllowedError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No hemos podido modificar la tabla de rutas con %@ mientras estaba conectado a la VPN. Es probable que la conexión no funcione correctamente. Intente volver a colocar en la lista &quot;toda la carretera&quot; profileand..
        /// </summary>
        public static string FullTunnelSetErrorFormat {
            get {
                return ResourceManager.GetString("FullTunnelSetErrorFormat", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Se ha cancelado la solicitud.
        /// </summary>
        public static string HelperToolCanceled {
            get {
                return ResourceManager.GetString("HelperToolCanceled", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Ayuda.
        /// </summary>
        public static string HelpMenuName {
            get {
                return ResourceManager.GetString("HelpMenuName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Ocultar %@.
        /// </summary>
        public static string HideApp_FORMAT {
            get {
                return ResourceManager.GetString("HideApp_FORMAT", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Base ocultar otros.
        /// </summary>
        public static string HideOthers {
            get {
                return ResourceManager.GetString("HideOthers", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Importar desde archivo.
        /// </summary>
        public static string ImportFromFile {
            get {
                return ResourceManager.GetString("ImportFromFile", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Tiempo de espera de inactividad (%1$d segundos) excedido, desconectando..
        /// </summary>
        public static string InactivityTimeoutDisconnect {
            get {
                return ResourceManager.GetString("InactivityTimeoutDisconnect", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Parece que la autenticación de certificado del cliente se ha producido correctamente, pero el servidor rechazó la conexión. Esto puede deberse a una configuración errónea en el servidor. Para ver más detalles, consulte los registros..
        /// </summary>
        public static string InvalidClientDenyMessage {
            get {
                return ResourceManager.GetString("InvalidClientDenyMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to El nombre del perfil %@ no es válido..
        /// </summary>
        public static string InvalidProfileName {
            get {
                return ResourceManager.GetString("InvalidProfileName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to El valor del campo Directorio de autenticación debe corresponder a una cadena alfanumérica de 34 caracteres con el siguiente formato: &lt;Directory ID&gt;.d.awsapps.com/start.
        /// </summary>
        public static string InvalidSamlUrlMessage {
            get {
                return ResourceManager.GetString("InvalidSamlUrlMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No se pudo guardar el estado del acuerdo de la licencia en %@.
        /// </summary>
        public static string LicenseAcceptedAppVersionFileSavingErrorMessage {
            get {
                return ResourceManager.GetString("LicenseAcceptedAppVersionFileSavingErrorMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Consulte la información de la licencia en el directorio de instalación..
        /// </summary>
        public static string LicenseInformationInInstallationDirectory {
            get {
                return ResourceManager.GetString("LicenseInformationInInstallationDirectory", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Gracias por instalar AWS Client VPN.
        /// </summary>
        public static string LicenseWindowTitle {
            get {
                return ResourceManager.GetString("LicenseWindowTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to ¿Está seguro de que quiere salir?.
        /// </summary>
        public static string LinuxQuitConfirmationMessage {
            get {
                return ResourceManager.GetString("LinuxQuitConfirmationMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Hemos recibido una actualización de la configuración y nos hemos dado cuenta de que la lista de CIDR locales ha cambiado. Es algo inesperado y estamos cerrando la conexión. Para prevenirlo, no modifique local-network-cidr directivas en su archivo de configuración de cliente..
        /// </summary>
        public static string LocalNetworkCidrsChangedExceptionMessage {
            get {
                return ResourceManager.GetString("LocalNetworkCidrsChangedExceptionMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Ha enviado una lista vacía de CIDR locales. Según la configuración de este punto final, debe proporcionarnos al menos uno. Actualice el archivo de configuración del cliente con local-network-cidr.
        /// </summary>
        public static string LocalNetworkCidrsEmptyExceptionMessage {
            get {
                return ResourceManager.GetString("LocalNetworkCidrsEmptyExceptionMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to AWS Client VPN.
        /// </summary>
        public static string LoginMessage {
            get {
                return ResourceManager.GetString("LoginMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No se pudo modificar la configuración de DNS de su Wi-Fi.
        ///Pruebe a desconectarlo y a volverlo a conectar en AWS Client VPN..
        /// </summary>
        public static string MacDnsExceptionMessage {
            get {
                return ResourceManager.GetString("MacDnsExceptionMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Gestionar perfiles.
        /// </summary>
        public static string ManageProfiles {
            get {
                return ResourceManager.GetString("ManageProfiles", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No es posible añadir el perfil porque sólo se permite %1$d (los cuales están cargados). Si quiere importar otro perfil, elimine uno existente e inténtelo de nuevo..
        /// </summary>
        public static string MaximumAllowedProfilesErrorFormat {
            get {
                return ResourceManager.GetString("MaximumAllowedProfilesErrorFormat", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Número de perfiles cargados:.
        /// </summary>
        public static string MaximumAllowedProfilesLabel {
            get {
                return ResourceManager.GetString("MaximumAllowedProfilesLabel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Barra de menús.
        /// </summary>
        public static string MenuBar {
            get {
                return ResourceManager.GetString("MenuBar", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No se pudo cargar la %1$@ del archivo de preferencias: %2$@..
        /// </summary>
        public static string MetricsLoadingFromPreferencesFileErrorMessage {
            get {
                return ResourceManager.GetString("MetricsLoadingFromPreferencesFileErrorMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No se pudo guardar la %1$@ en el archivo de preferencias: %2$@..
        /// </summary>
        public static string MetricsSavingToPreferencesFileErrorMessage {
            get {
                return ResourceManager.GetString("MetricsSavingToPreferencesFileErrorMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Código MFA.
        /// </summary>
        public static string MfaCode {
            get {
                return ResourceManager.GetString("MfaCode", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Minimizar.
        /// </summary>
        public static string Minimize {
            get {
                return ResourceManager.GetString("Minimize", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Se perdió la comunicación entre el usuario y el servidor. Esto puede deberse al método de autenticación. Intente conectarse de nuevo. Si el problema persiste, póngase en contacto con su departamento de TI para obtener más ayuda o establezca el método de autenticación del cliente como certificado..
        /// </summary>
        public static string MissingAuthMessage {
            get {
                return ResourceManager.GetString("MissingAuthMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Se encontró una opción &quot;pkcs11-providers&quot; en el archivo de configuración de OpenVPN, pero no había ningún certificado o proveedor de identificadores requerido. Añada &quot;pkcs11-cert&quot; o &quot;pkcs11-id&quot; y vuelva a intentarlo..
        /// </summary>
        public static string MissingCertOrKeyFlagMessage {
            get {
                return ResourceManager.GetString("MissingCertOrKeyFlagMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Faltan campos obligatorios..
        /// </summary>
        public static string MissingInputFields {
            get {
                return ResourceManager.GetString("MissingInputFields", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to El proceso OpenVPN ha provocado un error en mitad de la conexión. Esto puede deberse a que VPNLlient ha spto otro usuario de este sistema que está usando una conexión activa. Para permitir varios usuarios activos, establezca &quot;max-clients 1&quot; en el archivo de configuración del servidor. Para más detalles, consulte los registros..
        /// </summary>
        public static string MultipleActiveUsersErrorMessage {
            get {
                return ResourceManager.GetString("MultipleActiveUsersErrorMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Se han encontrado varios certificados válidos que coinciden con un identificador especificado.
        /// </summary>
        public static string MultipleCertsFoundInCertStoreMessage {
            get {
                return ResourceManager.GetString("MultipleCertsFoundInCertStoreMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Ya existe una instancia de %1$@ en ejecución (proceso con ID: %2$d, camino: %3$@).
        ///Por favor, ciérrala para continuar..
        /// </summary>
        public static string MultipleInstancesMessage_FORMAT {
            get {
                return ResourceManager.GetString("MultipleInstancesMessage_FORMAT", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Se encontraron dos configuraciones de autenticación mutuamente excluyentes, &quot;pkcs11-*&quot; y &quot;key&quot;/&quot;cert&quot;..
        /// </summary>
        public static string MutualAuthFlagsConflictMessage {
            get {
                return ResourceManager.GetString("MutualAuthFlagsConflictMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No.
        /// </summary>
        public static string No {
            get {
                return ResourceManager.GetString("No", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No hay ningún perfil presente. Utiliza el botón Administrar perfiles para importar un archivo de configuración de AWS Client VPN..
        /// </summary>
        public static string NoProfilePresentMessage {
            get {
                return ResourceManager.GetString("NoProfilePresentMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Aceptar.
        /// </summary>
        public static string OK {
            get {
                return ResourceManager.GetString("OK", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Abrir.
        /// </summary>
        public static string Open {
            get {
                return ResourceManager.GetString("Open", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Abrir %@.
        /// </summary>
        public static string OpenApp_FORMAT {
            get {
                return ResourceManager.GetString("OpenApp_FORMAT", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to  Se ha encontrado una etiqueta &quot;%s&quot;, pero no tiene el formato correcto. Compruebe que la compilación de OpenVPN incluya soporte PKCS#11, y que el certificado o la clave privada tengan el formato correcto..
        /// </summary>
        public static string OvpnFlagIncorrectFormatMessage {
            get {
                return ResourceManager.GetString("OvpnFlagIncorrectFormatMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No se ha encontrado una etiqueta &quot;%s&quot;. La compilación de OpenVPN debe incluir PKCS#11 y un cliente PKCS#11, y debe compilarse con las bibliotecas 14.2 o superior de OpenSC..
        /// </summary>
        public static string OvpnFlagNotSupportedMessage {
            get {
                return ResourceManager.GetString("OvpnFlagNotSupportedMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Contraseña.
        /// </summary>
        public static string Password {
            get {
                return ResourceManager.GetString("Password", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Pegar.
        /// </summary>
        public static string Paste {
            get {
                return ResourceManager.GetString("Paste", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Ya se está utilizando el puerto %s que AWS Client VPN está intentando enlazar con. Compruebe que no haya otra instancia de AWS Client VPN ejecutándose..
        /// </summary>
        public static string PortInUseMessage {
            get {
                return ResourceManager.GetString("PortInUseMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Preferencias....
        /// </summary>
        public static string Preferences {
            get {
                return ResourceManager.GetString("Preferences", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Ayúdenos a mejorar AWS Client VPN enviando datos de uso no personales. Para cambiar esta configuración más adelante, inicie Menú: %@ -&gt; %@ -&gt; %@..
        /// </summary>
        public static string PreferencesEnableMetricsMessage {
            get {
                return ResourceManager.GetString("PreferencesEnableMetricsMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Preferencias.
        /// </summary>
        public static string PreferencesHeading {
            get {
                return ResourceManager.GetString("PreferencesHeading", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Advertencia.
        /// </summary>
        public static string PreferencesWarningHeading {
            get {
                return ResourceManager.GetString("PreferencesWarningHeading", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Es preciso cargar este perfil desde el directorio integrado de perfiles de VPNClient para continuar..
        /// </summary>
        public static string ProblemLoadingLicense {
            get {
                return ResourceManager.GetString("ProblemLoadingLicense", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to El perfil seleccionado está dañado.
        /// </summary>
        public static string ProfileCorruptMessage {
            get {
                return ResourceManager.GetString("ProfileCorruptMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Detalles adicionales: %1$@:%2$@.
        /// </summary>
        public static string ProfileManagerResolveUnknownErrorMessage {
            get {
                return ResourceManager.GetString("ProfileManagerResolveUnknownErrorMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to El curso en el que va a importar perfiles es demasiado largo..
        /// </summary>
        public static string ProfileNameTooLong_FORMAT {
            get {
                return ResourceManager.GetString("ProfileNameTooLong_FORMAT", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Perfiles.
        /// </summary>
        public static string Profiles {
            get {
                return ResourceManager.GetString("Profiles", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Protocolo.
        /// </summary>
        public static string Protocol {
            get {
                return ResourceManager.GetString("Protocol", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Probamos a actualizar la configuración de este endpoint, pero no hemos podido porque ha rechazado nuestra directiva &quot;pull-filter ignore echo&quot; . Esta situación no forma parte de nuestra especificación y no estamos seguro de lo que ha ocurrido. Eliminar cualquier directiva que ignoran eco en cliente su archivo de configuración de resolver..
        /// </summary>
        public static string PullFilterEchoMessage {
            get {
                return ResourceManager.GetString("PullFilterEchoMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Salir.
        /// </summary>
        public static string Quit {
            get {
                return ResourceManager.GetString("Quit", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Cerrar %@.
        /// </summary>
        public static string QuitApp_FORMAT {
            get {
                return ResourceManager.GetString("QuitApp_FORMAT", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Reconectando.
        /// </summary>
        public static string Reconnecting {
            get {
                return ResourceManager.GetString("Reconnecting", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Reconectando....
        /// </summary>
        public static string ReconnectingEllipsis {
            get {
                return ResourceManager.GetString("ReconnectingEllipsis", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to AWS Client VPN está volviendo a conectarse a &quot;%1$@&quot;..
        /// </summary>
        public static string ReconnectingMessage {
            get {
                return ResourceManager.GetString("ReconnectingMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Rehacer.
        /// </summary>
        public static string Redo {
            get {
                return ResourceManager.GetString("Redo", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Novedades de la versión.
        /// </summary>
        public static string ReleaseNotes {
            get {
                return ResourceManager.GetString("ReleaseNotes", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Novedades de la versión.
        /// </summary>
        public static string ReleaseNotesLink {
            get {
                return ResourceManager.GetString("ReleaseNotesLink", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Más tarde.
        /// </summary>
        public static string RemindMeLater {
            get {
                return ResourceManager.GetString("RemindMeLater", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No se ha podido eliminar el archivo del perfil.
        /// </summary>
        public static string RemoveProfileError {
            get {
                return ResourceManager.GetString("RemoveProfileError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Error de comunicación entre el usuario y el servidor. Puede ser que el mensaje esté dañado, que la rutina de comprobación sea incorrecta o que la transferencia del mensaje haya sufrido interferencias..
        /// </summary>
        public static string SamlAcsInternalError {
            get {
                return ResourceManager.GetString("SamlAcsInternalError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Este perfil no se muestra de forma correcta porque excede el límite de %zu bytes impuesto por OpenVPN. Cuando este error está presente, usar este perfil con OpenVPN 2.6 o posterior puede dar lugar a una conexión VPN fallida..
        /// </summary>
        public static string SAMLAssertionTooLongMessage {
            get {
                return ResourceManager.GetString("SAMLAssertionTooLongMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No se ha podido abrir la página web principal..
        /// </summary>
        public static string SamlBrowserMessageFailure {
            get {
                return ResourceManager.GetString("SamlBrowserMessageFailure", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Página web principal abierta..
        /// </summary>
        public static string SamlBrowserMessageSuccess {
            get {
                return ResourceManager.GetString("SamlBrowserMessageSuccess", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No se ha podido iniciar la sesión con SAML. Se ha rechazado el intento.
        /// </summary>
        public static string SamlLoginFailedMessage {
            get {
                return ResourceManager.GetString("SamlLoginFailedMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Perfiles guardados.
        /// </summary>
        public static string SavedProfiles {
            get {
                return ResourceManager.GetString("SavedProfiles", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Seleccionar todo.
        /// </summary>
        public static string SelectAll {
            get {
                return ResourceManager.GetString("SelectAll", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Enviar.
        /// </summary>
        public static string Send {
            get {
                return ResourceManager.GetString("Send", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Operación correcta.
        /// </summary>
        public static string SendCrashLogsSuccessCaption {
            get {
                return ResourceManager.GetString("SendCrashLogsSuccessCaption", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Enviar registros de diagnóstico....
        /// </summary>
        public static string SendDiagnosticLogs {
            get {
                return ResourceManager.GetString("SendDiagnosticLogs", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Al hacer clic en %@, cargará251 los registros de la aplicación.
        ///Los registros del perfil y del sistema se recopilan con su consentimiento explícito.
        ///
        ///Use esta opción solo si lo solicita el soporte técnico de AWS..
        /// </summary>
        public static string SendDiagnosticLogsConfirmationMessage_FORMAT {
            get {
                return ResourceManager.GetString("SendDiagnosticLogsConfirmationMessage_FORMAT", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No se han podido copiar los registros de perfil y de sistema en el portapapeles..
        /// </summary>
        public static string SendDiagnosticLogsCopyToClipboardErrorMessage {
            get {
                return ResourceManager.GetString("SendDiagnosticLogsCopyToClipboardErrorMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Obtener registros de perfil y de sistema.
        ///
        ///Antes de copiar y pegar este operador de chat en vivo, compruebe la información para asegurarse de que no contiene información que no quiera divulgar..
        /// </summary>
        public static string SendDiagnosticLogsCopyToClipboardQuestion {
            get {
                return ResourceManager.GetString("SendDiagnosticLogsCopyToClipboardQuestion", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Los registros de perfil y de sistema se han copiado en el portapapeles..
        /// </summary>
        public static string SendDiagnosticLogsCopyToClipboardSuccessMessage {
            get {
                return ResourceManager.GetString("SendDiagnosticLogsCopyToClipboardSuccessMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No se ha podido eliminar el archivo de registro %1$@ (%2$@)..
        /// </summary>
        public static string SendDiagnosticLogsFileDeletionError_FORMAT {
            get {
                return ResourceManager.GetString("SendDiagnosticLogsFileDeletionError_FORMAT", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to La lista de archivos de registro de diagnóstico está vacía.
        /// </summary>
        public static string SendDiagnosticLogsFileListNullOrEmpty {
            get {
                return ResourceManager.GetString("SendDiagnosticLogsFileListNullOrEmpty", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Esta plataforma todavía no admite el envío de registros de diagnóstico de perfil y de sistema..
        /// </summary>
        public static string SendDiagnosticLogsPlatformNotSupported {
            get {
                return ResourceManager.GetString("SendDiagnosticLogsPlatformNotSupported", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Error de Amazon S3..
        /// </summary>
        public static string SendDiagnosticLogsS3Error {
            get {
                return ResourceManager.GetString("SendDiagnosticLogsS3Error", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Los registros se enviaron correctamente a AWS. ID de referencia: %1$@. ID de carga: %2$@..
        /// </summary>
        public static string SendDiagnosticLogsSuccess_FORMAT {
            get {
                return ResourceManager.GetString("SendDiagnosticLogsSuccess_FORMAT", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Correcto.
        /// </summary>
        public static string SendDiagnosticLogsSuccessCaption {
            get {
                return ResourceManager.GetString("SendDiagnosticLogsSuccessCaption", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Error desconocido al enviar registros a Amazon S3..
        /// </summary>
        public static string SendDiagnosticLogsUnknownError {
            get {
                return ResourceManager.GetString("SendDiagnosticLogsUnknownError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Enviando.
        /// </summary>
        public static string Sending {
            get {
                return ResourceManager.GetString("Sending", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Nos hemos comunicado con un endpoint que no esperábamos. Está ocurriendo alguna situación inesperada. Póngase en contacto con su departamento de TI..
        /// </summary>
        public static string ServerIpTamperedExceptionMessage {
            get {
                return ResourceManager.GetString("ServerIpTamperedExceptionMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No se pudo conectar debido a una restricción de seguridad. El cliente VPN no admite AUTH_FAILED, vpn-remote-filtrado, ignorar el eco de pull-filter que el certificado efímero se cae. Actualice la configuración de la conexión para solucionar este problema..
        /// </summary>
        public static string ServerPushedHaltExceptionMessage {
            get {
                return ResourceManager.GetString("ServerPushedHaltExceptionMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Mostrar todo.
        /// </summary>
        public static string ShowAll {
            get {
                return ResourceManager.GetString("ShowAll", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Mostrar detalles.
        /// </summary>
        public static string ShowDetails {
            get {
                return ResourceManager.GetString("ShowDetails", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Túnel dividido.
        /// </summary>
        public static string SplitTunnel {
            get {
                return ResourceManager.GetString("SplitTunnel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Términos y condiciones.
        /// </summary>
        public static string TermsAndConditions {
            get {
                return ResourceManager.GetString("TermsAndConditions", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Al hacer clic en %@, acepta las %@, el %@ y el %@.
        /// </summary>
        public static string TermsAndConditionsMessage_FORMAT {
            get {
                return ResourceManager.GetString("TermsAndConditionsMessage_FORMAT", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Avisos de terceros.
        /// </summary>
        public static string ThirdPartyNotices {
            get {
                return ResourceManager.GetString("ThirdPartyNotices", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Parece que el proceso de negociación TLS con el servidor ha fallado. Esto puede deberse a que no se haya podido verificar el certificado del servidor (es posible que el servidor no confíe en nuestro certificado de cliente), o bien a que el cliente no haya podido verificar el certificado expuesto por el servidor (puede que el cliente no confíe en el certificado de este servidor). Consulte el registro para obtener más información..
        /// </summary>
        public static string TlsHandshakeFailure {
            get {
                return ResourceManager.GetString("TlsHandshakeFailure", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to AWS Client VPN %u (%u) %s %d-bit.
        /// </summary>
        public static string TrayIconText_FORMAT {
            get {
                return ResourceManager.GetString("TrayIconText_FORMAT", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Resolución de problemas.
        /// </summary>
        public static string Troubleshooting {
            get {
                return ResourceManager.GetString("Troubleshooting", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Se ha recibido un error al acceder a un recurso del disco: %s..
        /// </summary>
        public static string UnauthorizedAccessExceptionFormat {
            get {
                return ResourceManager.GetString("UnauthorizedAccessExceptionFormat", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Deshacer.
        /// </summary>
        public static string Undo {
            get {
                return ResourceManager.GetString("Undo", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Desinstalar AWS Client VPN.
        /// </summary>
        public static string UninstallMelnoRo {
            get {
                return ResourceManager.GetString("UninstallMelnoRo", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to ¿Quiere desinstalar AWS Client VPN?.
        /// </summary>
        public static string UninstallConfirmationLabel {
            get {
                return ResourceManager.GetString("UninstallConfirmationLabel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Error al desinstalar AWS Client VPN. Inténtelo de nuevo.
        /// </summary>
        public static string UninstallFailureMessage {
            get {
                return ResourceManager.GetString("UninstallFailureMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to ¿Está seguro de que quiere desinstalar AWS Client VPN?.
        /// </summary>
        public static string UninstallGenericAlertMessage {
            get {
                return ResourceManager.GetString("UninstallGenericAlertMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Se desinstaló AWS Client VPN correctamente. Carpeta  %s no se ha podido quitar porque no se ha encontrado. o te puede servir de ayuda.
        /// </summary>
        public static string UninstallSuccessMessage {
            get {
                return ResourceManager.GetString("UninstallSuccessMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to El error no se ha podido identificar..
        /// </summary>
        public static string UnknownErrorMessage {
            get {
                return ResourceManager.GetString("UnknownErrorMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to La configuración se ha cargado correctamente, pero hay una característica no compatible. Esto sólo puede suceder si se ha especificado una anulación de endpoint en su archivo de configuración de cliente. Los administradores deben eliminar todas las sustituciones de endpoint de los archivos de configuración del cliente y volver a cargarlos..
        /// </summary>
        public static string UnsupportedFeaturePresentWarning {
            get {
                return ResourceManager.GetString("UnsupportedFeaturePresentWarning", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to AWS Client VPN %@ V1 ya está disponible. Estás instalada AWS Client VPN %@. Desea descargarlo ?.
        /// </summary>
        public static string UpdateAvailableInfoMessage {
            get {
                return ResourceManager.GetString("UpdateAvailableInfoMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to LAS NOVEDADES DE LA VERSIÓN.
        ///.
        /// </summary>
        public static string UpdateAvailableReleaseNotes {
            get {
                return ResourceManager.GetString("UpdateAvailableReleaseNotes", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Hay una actualización disponible.
        /// </summary>
        public static string UpdateAvailableTitle {
            get {
                return ResourceManager.GetString("UpdateAvailableTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Hubo un problema al obtener la información de las actualizaciones. Vuelva a intentarlo más tarde. Si el problema persiste, póngase en contacto con su administrador..
        /// </summary>
        public static string UpdateDownloadAppcastFailed {
            get {
                return ResourceManager.GetString("UpdateDownloadAppcastFailed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Se ha producido un error al descargar. Vuelva a intentarlo más tarde. Si el problema persiste, póngase en contacto con su administrador..
        /// </summary>
        public static string UpdateDownloadError {
            get {
                return ResourceManager.GetString("UpdateDownloadError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to El instalador de actualizaciones se ha obtenido correctamente, pero el archivo con la extensión .%@ no es un tipo de instalador compatible para esta plataforma..
        /// </summary>
        public static string UpdaterUnknownInstallerFormat {
            get {
                return ResourceManager.GetString("UpdaterUnknownInstallerFormat", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No se ha podido comprobar su actualización. Vuelva a intentarlo más tarde. Si el problema persiste, póngase en contacto con su administrador..
        /// </summary>
        public static string UpdateStartCheckFailed {
            get {
                return ResourceManager.GetString("UpdateStartCheckFailed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Ya se ha omitido 1% de las versiones de actualización de 1% detectadas. Para cambiar esto, reinicie AWS Client VPN..
        /// </summary>
        public static string UpdateVersionSkipped {
            get {
                return ResourceManager.GetString("UpdateVersionSkipped", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Ya tiene la última versión de AWS Client VPN 1 1..
        /// </summary>
        public static string UpdateVersionValid {
            get {
                return ResourceManager.GetString("UpdateVersionValid", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Usuario.
        /// </summary>
        public static string UserName {
            get {
                return ResourceManager.GetString("UserName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Nombre de usuario y contraseña.
        /// </summary>
        public static string UserNameAndPassword {
            get {
                return ResourceManager.GetString("UserNameAndPassword", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Autenticación fallida. Verifique que el nombre de usuario y contraseña son correctos. Si el problema persiste, póngase en contacto con su administrador..
        /// </summary>
        public static string UsernamePasswordIncorrectMessage {
            get {
                return ResourceManager.GetString("UsernamePasswordIncorrectMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Está en uso actualmente el certificado solicitado, pero el usuario no está autorizado para usar la clave privada del almacén de certificados.
        /// </summary>
        public static string UserNotAuthorizedToUsePrivateKeyInCertStoreMessage {
            get {
                return ResourceManager.GetString("UserNotAuthorizedToUsePrivateKeyInCertStoreMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Versión.
        /// </summary>
        public static string Version {
            get {
                return ResourceManager.GetString("Version", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No se ha podido leer el archivo de configuración de VPN en ese mismo directorio, pero los registros pueden contener más información..
        /// </summary>
        public static string VPNConfigFileNoAccessMessage {
            get {
                return ResourceManager.GetString("VPNConfigFileNoAccessMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Archivo de configuración de VPN.
        /// </summary>
        public static string VPNConfigurationFile {
            get {
                return ResourceManager.GetString("VPNConfigurationFile", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to El archivo de configuración que especificó supera el tamaño máximo permitido de %1$@ MB. Confirme que el archivo de configuración proporcionado por el administrador es el correcto..
        /// </summary>
        public static string VPNFileSizeLimitErrorMessage {
            get {
                return ResourceManager.GetString("VPNFileSizeLimitErrorMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to El proceso OpenVPN ha finalizado de forma inesperada..
        /// </summary>
        public static string VPNProcessDiedUnexpectedlyMessage {
            get {
                return ResourceManager.GetString("VPNProcessDiedUnexpectedlyMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Esperando la identidad.
        /// </summary>
        public static string WaitingForIdentity {
            get {
                return ResourceManager.GetString("WaitingForIdentity", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Esperando la identidad....
        /// </summary>
        public static string WaitingForIdentityEllipsis {
            get {
                return ResourceManager.GetString("WaitingForIdentityEllipsis", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Ventana.
        /// </summary>
        public static string Window {
            get {
                return ResourceManager.GetString("Window", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Imposible obtener acceso al servicio AWS Client VPN. Inténtelo de nuevo..
        /// </summary>
        public static string WindowsServiceNotAvailableMessage {
            get {
                return ResourceManager.GetString("WindowsServiceNotAvailableMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Sí.
        /// </summary>
        public static string Yes {
            get {
                return ResourceManager.GetString("Yes", resourceCulture);
            }
        }
    }
}
