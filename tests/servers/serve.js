// Starts one of the servers the storage tests (tests/Storage) run against, on 127.0.0.1, until it is killed.
//   node serve.js s3 <port> <directory>   s3rver, credentials S3RVER/S3RVER, bucket "melsara-test"
//   node serve.js webdav <port>           webdav-server in memory, Basic auth melsara/melsara, quota 64 MiB
'use strict';
const [kind, port] = process.argv.slice(2);

if (kind === 's3') {
  const S3rver = require('s3rver');
  new S3rver({
    address: '127.0.0.1',
    port: Number(port),
    directory: process.argv[4],
    silent: true,
    resetOnClose: true,
    configureBuckets: [{ name: 'melsara-test', configs: [] }],
  }).run((error) => { if (error) { console.error(error); process.exit(1); } });
} else if (kind === 'webdav') {
  const { v2: webdav } = require('webdav-server');
  const users = new webdav.SimpleUserManager();
  const user = users.addUser('melsara', 'melsara', false);
  const privileges = new webdav.SimplePathPrivilegeManager();
  privileges.setRights(user, '/', ['all']);
  new webdav.WebDAVServer({
    hostname: '127.0.0.1',
    port: Number(port),
    requireAuthentification: true,
    httpAuthentication: new webdav.HTTPBasicAuthentication(users, 'MelsaRa tests'),
    privilegeManager: privileges,
    // Makes the server report quota-available-bytes/quota-used-bytes.
    storageManager: new webdav.PerUserStorageManager(64 * 1024 * 1024),
  }).start(() => {});
} else {
  console.error('usage: node serve.js s3 <port> <directory> | webdav <port>');
  process.exit(2);
}
