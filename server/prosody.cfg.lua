-- Prosody for the tests and the example; server/start runs it from this folder.
run_as_root = true
data_path = "data"
c2s_require_encryption = false
allow_unencrypted_plain_auth = true
allow_registration = true
modules_enabled = { "roster", "saslauth", "register", "offline", "presence" }
VirtualHost "chat.example"
