// Key/value store of the chat module over one IndexedDB object store. A classic script: it sets
// window.dralatecChatStore when it loads. String values are stored as strings, byte values as
// Uint8Array; every function returns a Promise, except randomBytes.
(function () {
    'use strict';

    var DB_NAME = 'dralatecChatStore';
    var STORE_NAME = 'kv';
    var dbPromise = null;

    // Opens the database once; a failed open is retried on the next call.
    function openDb() {
        if (!dbPromise) {
            dbPromise = new Promise(function (resolve, reject) {
                var req = indexedDB.open(DB_NAME, 1);
                req.onupgradeneeded = function () { req.result.createObjectStore(STORE_NAME); };
                req.onsuccess = function () { resolve(req.result); };
                req.onerror = function () { dbPromise = null; reject(req.error); };
            });
        }
        return dbPromise;
    }

    // Runs one read request and resolves with its result.
    function read(makeRequest) {
        return openDb().then(function (db) {
            return new Promise(function (resolve, reject) {
                var req = makeRequest(db.transaction(STORE_NAME, 'readonly').objectStore(STORE_NAME));
                req.onsuccess = function () { resolve(req.result); };
                req.onerror = function () { reject(req.error); };
            });
        });
    }

    // Runs one write and resolves only when its transaction has completed.
    function write(action) {
        return openDb().then(function (db) {
            return new Promise(function (resolve, reject) {
                var tx = db.transaction(STORE_NAME, 'readwrite');
                tx.oncomplete = function () { resolve(); };
                tx.onerror = function () { reject(tx.error); };
                tx.onabort = function () { reject(tx.error); };
                action(tx.objectStore(STORE_NAME));
            });
        });
    }

    window.dralatecChatStore = {
        getString: function (key) {
            return read(function (s) { return s.get(key); }).then(function (v) {
                return typeof v === 'string' ? v : null;
            });
        },

        putString: function (key, value) {
            return write(function (s) { s.put(String(value), key); });
        },

        getBytes: function (key) {
            return read(function (s) { return s.get(key); }).then(function (v) {
                if (v instanceof Uint8Array) return v;
                if (v instanceof ArrayBuffer) return new Uint8Array(v);
                return null;
            });
        },

        putBytes: function (key, value) {
            // slice() copies the bytes into their own buffer, so only they are stored.
            return write(function (s) { s.put(value.slice(), key); });
        },

        remove: function (key) {
            return write(function (s) { s.delete(key); });
        },

        // Every key that starts with prefix, in no particular order.
        listKeys: function (prefix) {
            prefix = prefix || '';
            return read(function (s) {
                return s.getAllKeys(IDBKeyRange.bound(prefix, prefix + '\uffff'));
            }).then(function (keys) {
                return keys.map(String).filter(function (k) { return k.indexOf(prefix) === 0; });
            });
        },

        // Wipes the whole store, the master seed and device id included.
        clearAll: function () {
            return write(function (s) { s.clear(); });
        },

        randomBytes: function (n) {
            return crypto.getRandomValues(new Uint8Array(n));
        }
    };
})();
