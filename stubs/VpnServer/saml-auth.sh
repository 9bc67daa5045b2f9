#!/bin/sh
# Federated (SAML) login of the VPN server stand-in (stubs/VpnServer), called by auth.sh with the file
# openvpn's auth-user-pass-verify hands it, for the passwords a federated client sends (user name N/A):
#   ACS::<port>                   -> refused (deferred) with the CRV1 challenge as reason:
#                                    CRV1:R:<state>:b'Ti9B':<IdP URL>/login?acs=<port>&RelayState=<state>
#                                    (the identity-provider stand-in, stubs/IdP, posts to 127.0.0.1:<port>);
#   CRV1::<state>::<SAMLResponse> -> accepted once per <state> issued in the last 5 minutes, when the
#                                    base64 SAMLResponse answers it (InResponseTo) with status Success.
# The identity provider's address is IDP_URL (start.sh passes it on), default https://127.0.0.1:8443.
IDP_URL=${IDP_URL:-https://127.0.0.1:8443}
pass=$(sed -n 2p "$1")
states=$(dirname "$1")/saml-states
mkdir -p -m 700 "$states"
find "$states" -type f -mmin +5 -delete
case "$pass" in
    ACS::*)
        port=${pass#ACS::}
        case "$port" in ''|*[!0-9]*) exit 1 ;; esac
        state=BASE64:$(head -c 18 /dev/urandom | base64 | tr '+/' '-_')
        : > "$states/$state"
        printf "CRV1:R:%s:b'Ti9B':%s/login?acs=%s&RelayState=%s" "$state" "$IDP_URL" "$port" "$state" > "$auth_failed_reason_file"
        echo 0 > "$auth_control_file"
        exit 2
        ;;
    CRV1::*)
        rest=${pass#CRV1::}
        state=${rest%%::*}
        case "$state" in ''|*[!A-Za-z0-9:_-]*) exit 1 ;; esac
        [ -f "$states/$state" ] || exit 1
        rm -f "$states/$state"
        doc=$(printf %s "${rest#*::}" | base64 -d 2>/dev/null) || exit 1
        case "$doc" in *"InResponseTo=\"$state\""*"status:Success"*) exit 0 ;; esac
        ;;
esac
exit 1
