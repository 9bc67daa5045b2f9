#!/bin/sh
# User-name/password and static-challenge (MFA) check of the VPN server stand-in (stubs/VpnServer),
# called by openvpn's auth-user-pass-verify with a file: user name on line 1, password on line 2.
# A static-challenge client sends the password as SCRV1:base64(password):base64(code).
# Test users (see README):
#   testuser / testpass            (client-password.ovpn)
#   mfauser  / testpass, code 123456 (client-mfa.ovpn)
# Federated (SAML) logins go to saml-auth.sh (client-saml.ovpn).
user=$(sed -n 1p "$1")
pass=$(sed -n 2p "$1")
case "$pass" in ACS::*|CRV1::*) exec "$(dirname "$0")/saml-auth.sh" "$1" ;; esac
code=
case "$pass" in
    SCRV1:*)
        rest=${pass#SCRV1:}
        pass=$(printf %s "${rest%%:*}" | base64 -d 2>/dev/null)
        code=$(printf %s "${rest#*:}" | base64 -d 2>/dev/null)
        ;;
esac
case "$user" in
    testuser) [ "$pass" = testpass ] ;;
    mfauser) [ "$pass" = testpass ] && [ "$code" = 123456 ] ;;
    *) false ;;
esac
