// Browser file helpers of the chat module. A classic script: it sets window.selviViaAttachments
// when it loads. Byte arguments arrive from .NET as Uint8Array.
(function () {
    'use strict';

    window.selviViaAttachments = {
        // Saves the bytes through the browser's download; throws when the browser refuses.
        triggerDownload: function (filename, mime, bytes) {
            var url = URL.createObjectURL(new Blob([bytes], { type: mime || 'application/octet-stream' }));
            var a = document.createElement('a');
            a.href = url;
            a.download = filename || 'download';
            a.style.display = 'none';
            document.body.appendChild(a);
            try {
                a.click();
            } finally {
                a.remove();
                // Revoked later, once the browser has started reading the blob.
                setTimeout(function () { URL.revokeObjectURL(url); }, 10000);
            }
        },

        // A blob: URL for the bytes; it holds them until revokeBlobUrl is called.
        blobUrlFromBytes: function (mime, bytes) {
            return URL.createObjectURL(new Blob([bytes], { type: mime }));
        },

        revokeBlobUrl: function (url) {
            URL.revokeObjectURL(url);
        },

        // The image's natural size as { w, h }, or null when it cannot be decoded.
        imageDimensions: function (mime, bytes) {
            return createImageBitmap(new Blob([bytes], { type: mime })).then(function (bmp) {
                var dims = { w: bmp.width, h: bmp.height };
                bmp.close();
                return dims;
            }, function () { return null; });
        }
    };
})();
